using System;
using System.Text.RegularExpressions;
using GTA;

namespace InteractV.ConquestMatch
{
    /// <summary>
    /// The lieutenant's side of an outgoing call: idle until the call is answered, ready to speak
    /// once the phone is no longer busy, then showing one reply for its duration. The played reply
    /// expiring, or an answered call never getting ready, ends the call.
    /// </summary>
    public sealed class TimedSpeech
    {
        /// <summary>How long an answered call may stay busy before it counts as expired.</summary>
        private const int ReadyTimeoutMs = 15000;

        private enum Phase { Idle, Answered, Playing }

        private readonly Func<bool> isPhoneBusy;
        private readonly Action<string, int> show;
        private Phase phase;
        private int phaseStart;
        private int playEnd;

        /// <param name="isPhoneBusy">True while the phone still plays something of its own.</param>
        /// <param name="show">Shows a line on screen for the given milliseconds.</param>
        public TimedSpeech(Func<bool> isPhoneBusy, Action<string, int> show)
        {
            this.isPhoneBusy = isPhoneBusy;
            this.show = show;
        }

        /// <summary>True from the answer until the played reply has run out.</summary>
        public bool IsActive => phase != Phase.Idle;

        /// <summary>Answered, and the phone is free for the reply.</summary>
        public bool IsReady => phase == Phase.Answered && !(isPhoneBusy?.Invoke() ?? false);

        /// <summary>The played reply has run out, or the answered call never got ready.</summary>
        public bool IsExpired
        {
            get
            {
                int now = Game.GameTime;
                if (phase == Phase.Playing)
                    return now >= playEnd;
                return phase == Phase.Answered && now - phaseStart >= ReadyTimeoutMs;
            }
        }

        /// <summary>Back to idle; nothing expires until the next answer.</summary>
        public void Reset()
        {
            phase = Phase.Idle;
        }

        /// <summary>The call was answered.</summary>
        public void Complete()
        {
            phase = Phase.Answered;
            phaseStart = Game.GameTime;
        }

        /// <summary>Shows the line for duration ms; the call expires when it has run out.</summary>
        public void Play(string line, int duration)
        {
            phase = Phase.Playing;
            phaseStart = Game.GameTime;
            playEnd = phaseStart + Math.Max(0, duration);
            show?.Invoke(line ?? string.Empty, Math.Max(0, duration));
        }

        /// <summary>The text as one line: trimmed, with every run of white space made a single space; null gives "".</summary>
        public static string Prepare(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? string.Empty : Regex.Replace(text.Trim(), @"\s+", " ");
        }
    }
}
