using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractEngine.GTA.Fsm;
using InteractEngine.GTA.Reactions;
using InteractV.Configuration;
using InteractV.Data;
using InteractV.Features.Reactions;
using InteractV.Helpers;
using InteractV.Models;
using Localization;
using Support;

namespace InteractV.Runtime
{
    public class PedStateMachine
    {
        /// <summary>Role tag of a ped that joined a side's allies by itself.</summary>
        public const string AUTO_ROLE_JOINED = "AUTO_ROLE_JOINED";

        private IStateReaction reactionHost = WorldReactionHost.Instance;
        private Ped    ped;
        private InteractEngine.GTA.Fsm.StateBase currentState;

        // State change buffering — a pending state is applied once its time is reached
        private InteractEngine.GTA.Fsm.StateBase pendingState;
        private int pendingStateTime;

        // Scheduled speech: (gameTime, bankName) tuples
        private List<Tuple<int, string>> scheduledSpeeches = new List<Tuple<int, string>>();
        // Scheduled file speech: (gameTime, speechInfo) tuples
        private List<Tuple<int, ScheduledFileSpeech>> scheduledFileSpeeches = new List<Tuple<int, ScheduledFileSpeech>>();

        // Optional audio engine and behavior config for file-based speech
        private Mp3SpeechEngine audioEngine;
        private Config          config;

        // Kind of the owner that created this machine.
        private string ownerKind;

        // Watchdog: minimum time after which a blocking state that hasn't finished is force-completed.
        private const int WatchdogMinMs = 180000; // 3 minutes

        public Ped Ped => ped;

        public IStateReaction Reaction
        {
            get => reactionHost;
            set => reactionHost = value;
        }
        public InteractEngine.GTA.Fsm.StateBase CurrentState => currentState;
        public bool HasPendingState => pendingState != null;
        public bool HasPendingSpeech => scheduledSpeeches.Count > 0 || scheduledFileSpeeches.Count > 0;

        public Mp3SpeechEngine AudioEngine
        {
            get => audioEngine;
            set => audioEngine = value;
        }

        public Config SpeechConfig
        {
            get => config;
            set => config = value;
        }

        public string OwnerKind
        {
            get => ownerKind;
            private set => ownerKind = value;
        }

        /// <summary>
        /// Creates a new state machine for a ped and registers it with the ped state registry.
        /// </summary>
        public PedStateMachine(Ped p, object owner = null, string ownerKind = null)
        {
            ped = p;
            OwnerKind = ownerKind;
            PedStateRegistry.RegisterState(p, this, owner, ownerKind);
        }

        /// <summary>
        /// Schedule a bank-based speech (existing behavior)
        /// </summary>
        public void AddSpeech(int delay, string bankName)
        {
            int scheduledTime = Game.GameTime + delay;
            scheduledSpeeches.Add(Tuple.Create(scheduledTime, bankName));
        }

        /// <summary>
        /// Schedule a file-based speech (MP3 or TTS sound)
        /// </summary>
        public void AddFileSpeech(int delay, ScheduledFileSpeech info)
        {
            int scheduledTime = Game.GameTime + delay;
            scheduledFileSpeeches.Add(Tuple.Create(scheduledTime, info));
        }

        /// <summary>
        /// Clear all pending speech without changing state.
        /// </summary>
        public void ClearSpeechQueue()
        {
            scheduledSpeeches.Clear();
            scheduledFileSpeeches.Clear();
        }

        public void SetState(InteractEngine.GTA.Fsm.StateBase newState)
        {
            // A direct SetState overrides any delayed switch, so an earlier SetStateDelayed cannot
            // fire later and undo this call.
            pendingState = null; // clear any pending state
            // Log state change before switching (if we have a current state and config)
            LogStateTransition(newState);

            if (currentState != null)
            {
                // The outgoing state is reported as Success only if it had already finished,
                // otherwise as Interrupted. This must run before ExitState so listeners see the
                // state while it is still active.
                currentState.EmitReactionTerminated(currentState.IsDone ? StateOutcome.Success : StateOutcome.Interrupted);
                currentState.ExitState();
            }
            currentState = newState;
            if (currentState != null)
            {
                // The reaction host is attached before EmitReactionEntered, so the entered event
                // goes to the current host. A host swapped in through Reaction only reaches states
                // entered after the swap.
                currentState.AttachReaction(Reaction);
                currentState.EmitReactionEntered();
                currentState.OnEnter();
                // Handle states that are done immediately
                if (currentState.IsDone)
                {
                    // A state can finish inside OnEnter. Emitting termination here reports it even
                    // if Update never processes it.
                    currentState.EmitReactionTerminated(StateOutcome.Success);
                }
            }
        }

        /// <summary>
        /// Emits a trace line describing the state transition. Has no effect on behavior;
        /// no-ops when the outgoing state is already done or when no config is set.
        /// </summary>
        private void LogStateTransition(InteractEngine.GTA.Fsm.StateBase newState)
        {
            // Passing null as newState is allowed and is logged as disposal. Re-setting the same
            // state is not logged.
            if (currentState == null || newState == currentState) return;
            if (currentState.IsDone) return;
            if (config == null) return;

            string from = currentState.DisplayName;
            string to = newState == null ? ">>disposed<<" : newState.DisplayName;
            DebugUtils.LogState(config, "StateTrans  " + from + " >> " + to + " >> " + (ownerKind ?? "?"), "Ped " + from + " >> " + to + " >> " + (ownerKind ?? "null") + " >> Step: " + string.Format("{0} Handle: {1}", currentState.StepName, ped?.Handle));
        }

        /// <summary>
        /// Switch to a state after a delay.
        /// </summary>
        public void SetStateDelayed(InteractEngine.GTA.Fsm.StateBase newState, int delayMs)
        {
            // Zero or negative delays switch at once instead of being queued.
            if (delayMs <= 0)
            {
                SetState(newState);
                return;
            }
            // Only one pending state is held. A second delayed call replaces the first one and its
            // due time.
            pendingState = newState;
            pendingStateTime = Game.GameTime + delayMs;
        }

        public void Update(bool showDebug)
        {
            // Check buffered state transition
            if (pendingState != null && Game.GameTime >= pendingStateTime)
            {
                SetState(pendingState);
                // SetState has already cleared the pending field. This line repeats it.
                pendingState = null;
            }

            // Process current state
            if (currentState != null)
            {
                currentState.Process();
                if (currentState.IsDone)
                {
                    // EmitReactionTerminated can be called on every tick that the state stays
                    // done, and also from IsStateDone. Repeated calls must therefore be harmless
                    // for the state.
                    currentState.EmitReactionTerminated(StateOutcome.Success);
                }
                if (showDebug)
                {
                    DrawDebug();
                }
            }

            // Play scheduled bank speeches (only when no speech is already playing)
            for (int i = scheduledSpeeches.Count - 1; i >= 0; i--)
            {
                if (Game.GameTime >= scheduledSpeeches[i].Item1 && !Function.Call<bool>((Hash)0x729072355FA39EC9, Ped.Handle))
                {
                    PedSpeech.PlaySpeech(ped, scheduledSpeeches[i].Item2, StringTable.DefaultSpeechParams());
                    scheduledSpeeches.RemoveAt(i);
                }
            }

            // Play scheduled file speeches (only when ped is not already speaking)
            if (AudioEngine != null)
            {
                // When there is no audio engine, file speeches are never removed, so
                // HasPendingSpeech stays true.
                for (int i = scheduledFileSpeeches.Count - 1; i >= 0; i--)
                {
                    if (Game.GameTime >= scheduledFileSpeeches[i].Item1)
                    {
                        ScheduledFileSpeech info = scheduledFileSpeeches[i].Item2;

                        // TTS and MP3-disabled entries are consumed even if nothing plays. Only
                        // the MP3 path waits for the ped to stop speaking.
                        if (info.IsTts)
                        {
                            // TTS speech; if it can't play, fall back to the text
                            if (!AudioEngine.PlayTts(ped, info))
                            {
                                // PlayTts returned false; use the text fallback as minimal reaction
                                if (!string.IsNullOrEmpty(info.Fallback))
                                    PlayFallback(ped, info.Fallback);
                            }
                            scheduledFileSpeeches.RemoveAt(i);
                        }
                        else if (SpeechConfig != null && !SpeechConfig.Mp3SpeechEnabled)
                        {
                            // MP3 disabled — text fallback only
                            if (!string.IsNullOrEmpty(info.Fallback))
                                PlayFallback(ped, info.Fallback);
                            scheduledFileSpeeches.RemoveAt(i);
                        }
                        else if (!AudioEngine.IsPlaying(ped))
                        {
                            VoiceResult voiceConfig = VoiceConfig.Resolve(ped, info.Voice);
                            string folder = voiceConfig?.FolderName;
                            bool hasFallback = !string.IsNullOrEmpty(info.Fallback);
                            // hasFallback is passed on so the engine knows a text line will cover
                            // a failed play.
                            bool played = AudioEngine.Play(ped, info.FileName, info.FileType, folder, info.AnimDict, info.AnimName, hasFallback);
                            if (!played && hasFallback)
                                PlayFallback(ped, info.Fallback);
                            scheduledFileSpeeches.RemoveAt(i);
                        }
                    }
                }
            }
        }

        // Returns true when the current state is a passive (no-active-task) state.
        public bool IsPassiveNow => pendingState == null && currentState != null && currentState.IsPassive;

        public bool IsStateDone()
        {
            // A queued switch means the machine is not done, even if the current state has
            // finished.
            if (pendingState != null) return false;
            if (currentState == null) return true;
            if (currentState.IsDone) { currentState.EmitReactionTerminated(StateOutcome.Success); return true; }

            // Non-blocking states finish once their declared duration has elapsed.
            if (!currentState.IsBlocking && (Game.GameTime - currentState.StartTime) > currentState.Duration)
            {
                currentState.EmitReactionTerminated(StateOutcome.Success);
                return true;
            }

            // Watchdog (blocking states only): force-complete a state that hasn't finished
            // well past its declared duration.
            if (currentState.IsBlocking)
            {
                // The watchdog limit is at least three minutes, or three times the declared
                // duration if that is longer. For a 90000 ms state the limit is 270000 ms.
                int watchdogMs = Math.Max(WatchdogMinMs, currentState.Duration * 3);
                if ((Game.GameTime - currentState.StartTime) > watchdogMs)
                {
                    DebugUtils.Log(config, string.Format("[Watchdog] {0} on ped {1}", currentState.GetType().Name, (ped != null && ped.Exists()) ? ped.Handle : 0) + string.Format(" ran {0}ms (declared {1}ms) - forcing complete", watchdogMs, currentState.Duration));
                    // The state is marked done so that later checks and Update treat it as
                    // finished too.
                    currentState.IsDone = true;
                    currentState.EmitReactionTerminated(StateOutcome.Success);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Play dialog for the ped - uses the speech bank if one exists with that name,
        /// otherwise plays the text as direct speech
        /// </summary>
        private void PlayFallback(Ped speaker, string text)
        {
            if (speaker == null || (!speaker.Exists()) || string.IsNullOrEmpty(text)) return;

            // Check if it's a bank name
            if (config != null && config.SpeechBanks != null && config.SpeechBanks.ContainsKey(text))
            {
                PedSpeech.SpeakBank(speaker, config, text);
            }
            else
            {
                // Try as direct speech
                PedSpeech.PlaySpeech(speaker, text, StringTable.DefaultSpeechParams());
            }
        }

        /// <summary>
        /// Debug overlay on the ped (state name + timer)
        /// </summary>
        private void DrawDebug()
        {
            if (ped == null || !ped.Exists()) return;

            string display = "";
            
            if (pendingState != null)
            {
                // This value goes negative once the due time has passed but before Update applies
                // the switch.
                float pendingTime = (pendingStateTime - Game.GameTime) / 1000f;
                display = string.Format("PENDING: {0}\nTime: {1:F1}s\n", pendingState.DisplayName, pendingTime);
            }
            
            if (currentState != null)
            {
                // This value goes negative when a state runs past its declared duration, as
                // blocking states can.
                float timeRemaining = (currentState.StartTime + currentState.Duration - Game.GameTime) / 1000f;
                display += string.Format("Step: {0}, State: {1}\nStatus: {2}\n{3:F1}s left", currentState.StepName, currentState.DisplayName, currentState.Status, timeRemaining);
                
                // Combat movement label
                string movementLabel = MovementControl.GetCombatMovementLabel(ped);
                if (movementLabel.Length > 0)
                    display += "\n" + movementLabel;

                DebugUtils.DrawDebugText(ped, display, currentState.DebugColor, 0f);
            }
        }
    }
}
