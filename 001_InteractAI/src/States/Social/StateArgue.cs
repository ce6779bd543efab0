/*
 * Scripted argument with a target. The actor keeps facing the target and plays each timeline line
 * once its time arrives, subject to that line's own percent chance. Long silences are filled with
 * generic chatter, and the state ends after Duration.
 */
using System;
using System.Collections.Generic;
using InteractAI.Interfaces;
using InteractAI.Runtime;

namespace InteractAI.States.Social
{
    public class StateArgue : StateBase<IAgent>
    {
        /// <summary>
        /// Static, so one random sequence is shared by every StateArgue.
        /// </summary>
        private static readonly Random _rnd = new Random();

        #region Data Structures
        /// <summary>
        /// OnEnter rewrites TriggerTime to an absolute time. Chance is compared with a roll of 0 to
        /// 99, so 0 never plays and 100 always does. Played stops a line from firing twice.
        /// </summary>
        public class SpeechEntry
        {
            public string Bank { get; set; }
            public int TriggerTime { get; set; } // Offset from Start
            public int Chance { get; set; }
            public bool Played { get; set; }
            public SpeechEntry() { }
        }
        #endregion

        #region Fields
        private readonly IAgent _target;
        private readonly List<SpeechEntry> _timeline;
        private int _lastSpeechTime;

        /// <summary>
        /// Milliseconds of silence before a filler roll. The timer resets whether or not the 40%
        /// roll succeeds, so filler rolls are more than 3.5 s apart.
        /// </summary>
        private const int FillSilenceDelay = 3500;
        #endregion

        public override string DisplayName => "ARGUE";

        public StateArgue(IAgent actor, int duration, IAgent target, IGameClock clock, IEnumerable<SpeechEntry> timeline = null)
            : base(actor, duration, clock)
        {
            _target = target;
            // The list is copied but the entries are shared, so OnEnter's time rewrite and the
            // Played flags change the caller's objects too.
            _timeline = timeline != null ? new List<SpeechEntry>(timeline) : new List<SpeechEntry>();
            _lastSpeechTime = clock.CurrentTime;
        }

        public override void OnEnter()
        {
            if (_target != null && _target.IsAlive)
            {
                Actor.ExecuteAction("LOOK_AT", _target);
            }

            int now = Clock.CurrentTime;
            foreach (var entry in _timeline)
            {
                // An offset of 2000 entered at time 10000 becomes 12000.
                entry.TriggerTime = now + entry.TriggerTime;
            }

            // Sort timeline by execution time
            _timeline.Sort((a, b) => a.TriggerTime.CompareTo(b.TriggerTime));

            _lastSpeechTime = now;
            Status = $"Scripted: {_timeline.Count} lines";
        }

        public override void Process()
        {
            // 1. Keep facing the target
            if (_target != null && _target.IsAlive)
            {
                Actor.ExecuteAction("LOOK_AT", _target);
            }

            int now = Clock.CurrentTime;

            // 2. EXECUTE SCRIPT
            foreach (var entry in _timeline)
            {
                // All entries that fall due in the same tick fire here, and Status keeps the last
                // result.
                if (!entry.Played && now >= entry.TriggerTime)
                {
                    entry.Played = true;

                    // 3. Chatty Probability
                    if (_rnd.Next(100) < entry.Chance)
                    {
                        Actor.ExecuteAction("PLAY_SPEECH", entry.Bank);
                        _lastSpeechTime = now; // Reset silence timer
                        Status = $"Saying: {entry.Bank}";
                    }
                    else
                    {
                        // A skipped line leaves _lastSpeechTime alone, so the silence keeps
                        // counting.
                        Status = "Skipped (chance)";
                    }
                }
            }

            // 4. FILLING SILENCE (Auto-generate chatter)
            // If the script has been silent for a while, let the peds chat a bit
            if (now - _lastSpeechTime > FillSilenceDelay)
            {
                // 40% chance to say a generic angry remark to fill space
                // This makes them seem "Chatty"
                if (_rnd.Next(100) < 40)
                {
                    Actor.ExecuteAction("PLAY_SPEECH", "Verbal");
                    _lastSpeechTime = now;
                    Status = "Auto-fill chatter";
                }
                else
                {
                    // Reset counter with small delay to prevent spamming check every frame
                    _lastSpeechTime = now;
                }
            }

            // 5. Completion
            if (now - StartTime > Duration)
            {
                IsDone = true;
            }
        }
    }
}
