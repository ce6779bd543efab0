/*
 * Has a ped speak one line to a rival. OnEnter picks the nearest living rival and refuses when the
 * target is beyond MaxSpeakDistance or when the ped or a teammate spoke within ReconsiderDelayMs.
 * Otherwise it chooses a line from the profile's speech chains and plays it. The chain is chosen
 * by the upper-cased last line the target said nearby, with SILENT as default and fallback. Within
 * a chain, responses whose conditions all pass are filtered against recent history and picked by
 * weighted roll. Process logs the line and applies its effects only once playback is seen to
 * start, and ends on failed start, finished speech or Duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using GTA;
using GTA.Native;
using GTA.Math;
using InteractV.Runtime;
using InteractV.Models;
using InteractV.Configuration;
using InteractAI.Models;
using InteractAI.Runtime;
using Localization;
using Support;

namespace Interactions2
{
    internal class SpeakState : StateBase
    {
        /// <summary>
        /// Target given by the caller. It is used when there is no interaction, no rival qualifies,
        /// or acquisition returns null.
        /// </summary>
        private readonly Ped _fallbackTarget;
        private Ped _target;
        private readonly Config _config;
        private readonly Interaction _inter;
        private readonly BehaviorProfile _profile;
        private readonly bool _isTeamA;
        /// <summary>
        /// The line actually played. A non-null return from PlaySpeech replaces the chosen text.
        /// </summary>
        private string _spokenText;
        /// <summary>
        /// Label of why the line was chosen or skipped, shown by BuildStatus. It gains a ' →
        /// SILENT' suffix when the SILENT chain stood in.
        /// </summary>
        private string _trigger;
        /// <summary>
        /// True when the state ended without speaking, either too far or spoke recently. It
        /// suppresses speech tracking in Process and changes both display strings.
        /// </summary>
        private bool _isBreak = false;
        /// <summary>
        /// Response picked by SelectResponse. Its effects are applied only after speech starts
        /// playing.
        /// </summary>
        private SpeechResponse _selectedResponse;

        // Radius used to acquire a rival to speak to.
        private const float SearchRadius = 15f;

        // Maximum distance for speaking to a target.
        private const float MaxSpeakDistance = 12.0f;
        private const float MaxContinueSpeakDistance = 12.0f;

        /// <summary>
        /// Latches once IS_ANY_SPEECH_PLAYING reports true. This switches Process from waiting for
        /// speech to start to waiting for it to end.
        /// </summary>
        private bool _hasSpoken;
        private bool _attributed = false;

        // Window in which a recent line blocks speaking again.
        private const int ReconsiderDelayMs = 1500;

        private static readonly Random _rng = new Random();

        public override string DisplayName
        {
            get
            {
                if (_isBreak) return "SPEAK (Break)";
                return "SPEAK " + (_spokenText ?? "...");
            }
        }

        public override System.Drawing.Color DebugColor => Color.Cyan;

        public SpeakState(Ped self, int duration, Ped target, Config cfg, Interaction inter, BehaviorProfile profile, bool isTeamA)
            : base(self, duration)
        {
            _fallbackTarget = target;
            _config = cfg;
            _inter = inter;
            _profile = profile;
            _isTeamA = isTeamA;
        }

        /// <summary>
        /// Joins trigger and spoken text around a separator, using the same placeholder for either
        /// when it is null.
        /// </summary>
        public string BuildStatus()
        {
            if (_isBreak)
                return StringTable.CachedText12399();
            return (_trigger ?? StringTable.hr()) + StringTable.CcP() + (_spokenText ?? StringTable.hr());
        }

        public override void OnEnter()
        {
            _target = AcquireTarget();
            if (_target == null || !_target.Exists())
                _target = _fallbackTarget; // use normal targeting if acquisition failed

            // Range gate: target exists but is too far to speak to.
            if (_target != null && _target.Exists())
            {
                float distance = Ped.Position.DistanceTo(_target.Position);
                // Example: a target at 14.3 m exceeds 12 m, so the state ends at once with the
                // status showing 14.3m and nothing is spoken.
                if (distance > MaxSpeakDistance)
                {
                    _isBreak = true;
                    _trigger = "TOO FAR";
                    Status = $"CAN'T SPEAK ({distance:F1}m)";
                    IsDone = true;
                    return;
                }
            }

            // Face target when speaking
            if (_target != null && _target.Exists())
                Ped.Task.TurnTo(_target, -1);

            // Skip when this ped or a teammate has just spoken
            if (HasRecentlySpoken())
            {
                _isBreak = true;
                _trigger = StringTable.CachedText12405();
                Status = StringTable.CachedText12406();
                IsDone = true;
                return;
            }

            // DetermineSpeech also sets _trigger. A null or empty result ends the state with no
            // line.
            _spokenText = DetermineSpeech();
            if (!string.IsNullOrEmpty(_spokenText))
            {
                _spokenText = PedSpeech.PlaySpeech(Ped, _spokenText, StringTable.kF()) ?? _spokenText;
                Status = StringTable.CachedText12398() + _spokenText;
                return;
            }

            Status = "NO OPENER";
            IsDone = true;
        }

        public override void Process()
        {
            // Keep looking at the current target while speaking.
            if (_target != null && _target.Exists() && !Function.Call<bool>(Hash.GET_IS_TASK_ACTIVE, Ped.Handle, 225))
            {
                Function.Call(Hash.TASK_LOOK_AT_ENTITY, Ped.Handle, _target.Handle, -1, 0x0800, 2);
            }

            int elapsed = Game.GameTime - StartTime;

            // Track speech state transitions for answered detection
            if (!string.IsNullOrEmpty(_spokenText) && !_isBreak)
            {
                bool isSpeaking = Function.Call<bool>(Hash.IS_ANY_SPEECH_PLAYING, Ped.Handle);

                // If no speech is heard within 350 ms of StartTime, the line is treated as failed.
                // Once speech is heard, the state ends on the first frame it stops.
                if (!_hasSpoken)
                {
                    if (isSpeaking)
                    {
                        _hasSpoken = true;
                        // Only record the line once the speech actually starts playing.
                        if (!_attributed && _inter != null)
                        {
                            _attributed = true;
                            int targetHandle = (_target != null && _target.Exists()) ? _target.Handle : 0;
                            _inter.RecordSpeechEvent(Ped.Handle, targetHandle, Ped.Position, _spokenText, Game.GameTime);
                            ApplyResponseEffects();
                        }
                    }
                    else if (elapsed > 350)
                    {
                        IsDone = true; // Speech failed to start
                        return;
                    }
                }
                else
                {
                    if (!isSpeaking)
                    {
                        IsDone = true; // Speech finished naturally
                        return;
                    }
                }
            }

            if (elapsed > Duration)
            {
                IsDone = true;
            }
        }

        /// <summary>
        /// Collects living members of the opposing side, leader first. It adds the player when the
        /// player counts as a virtual ally of that side and is not already listed, then returns the
        /// closest candidate under SearchRadius.
        /// </summary>
        private Ped AcquireTarget()
        {
            if (_inter == null)
                return _fallbackTarget;

            List<Ped> candidates = new List<Ped>();
            if (_isTeamA)
            {
                if (_inter.LeaderB != null && _inter.LeaderB.Exists() && !_inter.LeaderB.IsDead)
                    candidates.Add(_inter.LeaderB);
                foreach (Ally ally in _inter.AlliesB)
                {
                    if (ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                        candidates.Add(ally.Ped);
                }
            }
            else
            {
                if (_inter.LeaderA != null && _inter.LeaderA.Exists() && !_inter.LeaderA.IsDead)
                    candidates.Add(_inter.LeaderA);
                foreach (Ally ally in _inter.AlliesA)
                {
                    if (ally.Ped != null && ally.Ped.Exists() && !ally.Ped.IsDead)
                        candidates.Add(ally.Ped);
                }
            }

            Ped player = Game.Player.Character;
            if (player != null && player.Exists() && !player.IsDead
                && (_isTeamA && _inter.PlayerVirtualAllyB || !_isTeamA && _inter.PlayerVirtualAllyA)
                && !candidates.Exists(p => p != null && p.Handle == player.Handle))
            {
                candidates.Add(player);
            }

            // An empty list returns the fallback. When every candidate is 15 m or more away, null
            // is returned instead and OnEnter falls back.
            if (candidates.Count == 0)
                return _fallbackTarget;

            Ped best = null;
            float bestDistance = float.MaxValue;
            foreach (Ped candidate in candidates)
            {
                float distance = Ped.Position.DistanceTo(candidate.Position);
                if (distance < bestDistance && distance < SearchRadius)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Both checks use the window from now minus 1500 ms up to now. When a target exists, it
        /// first asks whether a teammate spoke to that target, then scans the log for this ped as
        /// speaker.
        /// </summary>
        private bool HasRecentlySpoken()
        {
            // Without an interaction or profile there is no log to consult, so speaking is never
            // blocked.
            if (_inter == null || _profile == null)
                return false;

            int targetHandle = (_target != null && _target.Exists()) ? _target.Handle : 0;
            int since = Game.GameTime - ReconsiderDelayMs;
            if (targetHandle != 0 && _inter.HasTeammateSpokeToRival(Ped.Handle, targetHandle, _isTeamA, since))
                return true;

            foreach (Interaction.SpeechEvent speechEvent in _inter.SpeechLog)
            {
                if (speechEvent.Time >= since && speechEvent.SpeakerHandle == Ped.Handle)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the line to say and records in _trigger how it was chosen. No profile or no
        /// chains, and a missing or empty chain, each return a fixed string-table line instead of
        /// selecting.
        /// </summary>
        private string DetermineSpeech()
        {
            // Skip breaks — check for valid chains
            if (_profile == null || _profile.SpeechChains.Count == 0)
            {
                _trigger = StringTable.CachedText12408();
                return StringTable.aLG();
            }

            // Determine trigger
            _trigger = DetermineTrigger();

            // Find matching chain
            SpeechChain chain = _profile.SpeechChains.Find(c => c.Trigger == _trigger);
            // Example: if the target last said 'insult' and no chain has trigger INSULT, _trigger
            // becomes 'INSULT → SILENT' and the SILENT chain is used.
            if (chain == null && _trigger != "SILENT")
            {
                // Fall back to SILENT chain (e.g., unanswered opener)
                _trigger += " → SILENT";
                chain = _profile.SpeechChains.Find(c => c.Trigger == "SILENT");
            }

            if (chain == null || chain.Responses.Count == 0)
                return StringTable.aLM();

            return SelectResponse(chain);
        }

        /// <summary>
        /// Finds the target's most recent log line within the profile's SilenceTimeout whose
        /// recorded position lies within MaxSpeakDistance of this ped. It returns that line
        /// upper-cased so it can match a chain's Trigger; anything else yields SILENT.
        /// </summary>
        private string DetermineTrigger()
        {
            if (_inter == null || _target == null || !_target.Exists())
                return "SILENT";

            int targetHandle = _target.Handle;
            int since = Game.GameTime - _profile.SilenceTimeout;
            Interaction.SpeechEvent latest = null;
            foreach (Interaction.SpeechEvent speechEvent in _inter.SpeechLog)
            {
                if (speechEvent.Time >= since && speechEvent.SpeakerHandle == targetHandle
                    && !(Vector3.Distance(speechEvent.Position, Ped.Position) > MaxSpeakDistance))
                {
                    if (latest == null || speechEvent.Time > latest.Time)
                        latest = speechEvent;
                }
            }

            if (latest == null)
                return "SILENT";

            return latest.SpeechLine.ToUpper();
        }

        /// <summary>
        /// Filters the chain's responses to those whose conditions all pass against the ped's
        /// personality traits and a context holding team and target distance, then picks one by
        /// weighted roll.
        /// </summary>
        private string SelectResponse(SpeechChain chain)
        {
            var traits = PedQuery.GetPersonality(_config, Ped);
            var context = new SituationContext();
            context.IsTeamA = _isTeamA;

            if (_target != null && _target.Exists())
                context.DistanceToTarget = Ped.Position.DistanceTo(_target.Position);

            // Find qualifying responses
            var qualifying = new List<SpeechResponse>();
            foreach (SpeechResponse resp in chain.Responses)
            {
                bool allPass = true;
                // Conditions are ANDed: the first failing one rejects the response, and a response
                // with no conditions always qualifies.
                foreach (StateCondition c in resp.Conditions)
                {
                    float pVal = ConfigurableBrain.ResolveParam(c.Param, context, traits, _inter);
                    if (!ConfigurableBrain.EvaluateCondition(c.Op, pVal, c.Value))
                    {
                        allPass = false;
                        break;
                    }
                }
                if (allPass)
                    qualifying.Add(resp);
            }

            if (qualifying.Count == 0)
            {
                return StringTable.aLM();
            }

            // Repetition Avoidance: Filter out recently spoken lines if possible
            if (_inter != null && _inter.RecentSpeechHistory.Count > 0)
            {
                var fresh = qualifying.Where(r => !_inter.RecentSpeechHistory.Contains(r.Speech)).ToList();
                if (fresh.Count > 0)
                {
                    qualifying = fresh;
                }
                else
                {
                    // Exhausted for this situation, clear history
                    _inter.RecentSpeechHistory.Clear();
                }
            }

            // Weight by Chance
            int totalWeight = qualifying.Sum(r => r.Chance);
            // When chances sum to zero or less, the first qualifying response is used without
            // rolling.
            if (totalWeight <= 0)
            {
                _selectedResponse = qualifying[0];
                return qualifying[0].Speech;
            }

            // Example: chances 3 and 1 give totalWeight 4. Rolls 0–2 fall under the first running
            // sum of 3 and roll 3 reaches the second at 4, a 75/25 split.
            int roll = _rng.Next(totalWeight);
            int accumulated = 0;
            foreach (SpeechResponse resp in qualifying)
            {
                accumulated += resp.Chance;
                if (roll < accumulated)
                {
                    _selectedResponse = resp;
                    return resp.Speech;
                }
            }

            // Reached only if no running sum exceeds the roll; the last qualifying response is
            // used then.
            _selectedResponse = qualifying[qualifying.Count - 1];
            return qualifying[qualifying.Count - 1].Speech;
        }

        /// <summary>
        /// Called once, when speech first plays. It does nothing without an interaction, a selected
        /// response or effects.
        /// </summary>
        private void ApplyResponseEffects()
        {
            if (_inter == null || _selectedResponse == null || _selectedResponse.Effects.Count == 0) return;

            foreach (ScoreEffect eff in _selectedResponse.Effects)
            {
                if (eff.IsGrudge)
                {
                    // Grudge goes to the side opposite the speaker.
                    if (_target != null && _target.Exists()) _inter.AddGrudge(!_isTeamA, Ped.Handle, eff.Add);
                }
                else
                {
                    _inter.AddScore(eff.ScoreName, eff.Add, 100f);
                }
            }
        }
    }
}
