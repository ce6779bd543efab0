using System.Collections.Generic;
using GTA.Math;
using Interaction = InteractV.Models.Interaction;

namespace InteractV.Models
{
    /// <summary>
    /// Speech history, recency tracking, and inter-NPC speech communication.
    /// </summary>
    public sealed class InteractionSpeechMemory
    {
        public List<Interaction.SpeechEvent> SpeechLog { get; set; } = new List<Interaction.SpeechEvent>();
        public string LastSpeechLine { get; set; }
        public int LastSpeakerHandle { get; set; }
        public int LastSpeechTime { get; set; }
        public List<string> RecentSpeechHistory { get; set; } = new List<string>();
        private const int MaxSpeechLogSize = 12;
        private const int MaxRecentHistory = 4;

        /// <summary>
        /// Record a speech line, keeping only the most recent lines.
        /// </summary>
        public void RecordSpeech(string speech)
        {
            // Null or empty lines are not added to the recent history.
            if (string.IsNullOrEmpty(speech)) return;
            RecentSpeechHistory.Add(speech);
            // Oldest entries are dropped first, so at most 4 lines are kept.
            while (RecentSpeechHistory.Count > MaxRecentHistory)
                RecentSpeechHistory.RemoveAt(0);
        }

        /// <summary>
        /// Full speech log entry with speaker, target, position, timestamp.
        /// </summary>
        public void RecordSpeechEvent(int speakerHandle, int targetHandle, Vector3 pos, string line, int time)
        {
            // The line is logged even when empty, but RecordSpeech below skips empty lines for the
            // recent history.
            SpeechLog.Add(new Interaction.SpeechEvent
            {
                SpeakerHandle = speakerHandle,
                TargetHandle = targetHandle,
                Position = pos,
                SpeechLine = line,
                Time = time
            });
            // Only the 12 newest events are kept, so older speech can no longer be found.
            while (SpeechLog.Count > MaxSpeechLogSize)
                SpeechLog.RemoveAt(0);
            LastSpeechLine = line;
            LastSpeakerHandle = speakerHandle;
            LastSpeechTime = time;
            RecordSpeech(line);
        }

        /// <summary>
        /// Find the most recent speech event within radius of the given position since the given time.
        /// </summary>
        public Interaction.SpeechEvent GetLastSpeechNear(Vector3 listenerPos, float radius, int sinceTime)
        {
            Interaction.SpeechEvent best = null;
            foreach (var ev in SpeechLog)
            {
                // The start time is inclusive, and so is the radius check below.
                if (ev.Time < sinceTime) continue;
                if (Vector3.Distance(ev.Position, listenerPos) > radius) continue;
                // On equal times the earlier entry in the log is kept. Returns null if nothing
                // matches.
                if (best == null || ev.Time > best.Time) best = ev;
            }
            return best;
        }
    }
}
