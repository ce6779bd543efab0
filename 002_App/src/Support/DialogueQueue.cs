/*
 * Schedules text messages as phone feed notifications spaced out in game time. Enqueue gives each
 * message a random delay and a due time no earlier than a rolling "next slot". The slot is pushed
 * forward after every enqueue, so due times keep rising in queue order. FlushDue must be called
 * regularly; it shows every message whose due time has passed, oldest first. PickVariant is
 * separate from the queue: it picks a phrase variant that differs from the last one chosen for a
 * group key.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using InteractV.Helpers;
using Localization;

namespace Support
{
    /// <summary>
    /// Queues text messages and shows them as phone feed notifications,
    /// spaced out in time so that they do not arrive all at once.
    /// </summary>
    internal static class DialogueQueue
    {
        private const int NormalDelayMinMilliseconds = 5000;
        private const int NormalDelayMaxMilliseconds = 10000;
        private const int NormalGapMilliseconds = 6500;
        private const int UrgentDelayMinMilliseconds = 1200;
        private const int UrgentDelayMaxMilliseconds = 2500;
        private const int UrgentGapMilliseconds = 2500;
        /// <summary>
        /// Earliest game time the next enqueued message may be shown; each enqueue advances it to
        /// that message's due time plus the gap.
        /// </summary>
        private static int _nextEarliestSlot;
        private static int _nextMessageId;
        private static readonly string DefaultVoice = StringTable.TextSlot3388();
        private static readonly Queue<QueuedMessage> Pending = new Queue<QueuedMessage>();
        /// <summary>
        /// Last variant returned per group key; keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> _lastSlotMessageByGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Random Random = new Random();

        public enum MessagePriority
        {
            Normal = 0,
            Urgent = 1
        }

        public static void Enqueue(
            string speakerName,
            string subject,
            string text,
            string voice,
            bool clearPrevious,
            MessagePriority priority = MessagePriority.Normal)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            bool urgent = priority == MessagePriority.Urgent;
            int now = Game.GameTime;
            // Random.Next's upper bound is exclusive, so the +1 makes the maximum delay reachable:
            // 5000–10000 ms for normal and 1200–2500 ms for urgent messages.
            int delay = urgent
                ? Random.Next(UrgentDelayMinMilliseconds, UrgentDelayMaxMilliseconds + 1)
                : Random.Next(NormalDelayMinMilliseconds, NormalDelayMaxMilliseconds + 1);
            // Example: at now = 100000 with a 7000 ms delay and an empty schedule, the message is
            // due at 107000 and the next slot becomes 113500. An urgent message enqueued right
            // after with a 1500 ms delay would want 101500, but it is pushed to 113500. Urgent
            // messages therefore get shorter waits but never overtake messages already queued.
            int dueTime = Math.Max(now + delay, _nextEarliestSlot);
            _nextEarliestSlot = dueTime + (urgent ? UrgentGapMilliseconds : NormalGapMilliseconds);
            QueuedMessage message = new QueuedMessage
            {
                Id = ++_nextMessageId,
                SpeakerName = string.IsNullOrWhiteSpace(speakerName) ? StringTable.TextSlot3958() : speakerName,
                Subject = string.IsNullOrWhiteSpace(subject) ? StringTable.TextSlot1211() : subject,
                Text = text,
                Voice = string.IsNullOrWhiteSpace(voice) ? DefaultVoice : voice,
                ClearPrevious = clearPrevious,
                DueTime = dueTime
            };
            // Because due times never decrease in enqueue order, the queue's front is always the
            // earliest message due.
            Pending.Enqueue(message);
            DebugUtils.Log(null,
                string.Format(StringTable.TextSlot3959(), message.Id, priority, dueTime - now, Pending.Count) +
                StringTable.TextSlot3960() + Preview(message.SpeakerName) +
                StringTable.TextSlot3961() + Preview(message.Subject) +
                StringTable.TextSlot3962() +
                string.Format(StringTable.TextSlot3963(), message.Text.Length, message.ClearPrevious, Preview(message.Text)));
        }

        public static void FlushDue()
        {
            int now = Game.GameTime;
            // Stops at the first message not yet due; since later messages are due no earlier,
            // none of them can be due either.
            while (Pending.Count > 0 && Pending.Peek().DueTime <= now)
            {
                Show(Pending.Dequeue());
            }
        }

        // Select a non-repeating phrase variant per group key.
        public static string PickVariant(System.Collections.Generic.IList<string> variants, System.Random random, string slotGroupKey)
        {
            if (variants == null || variants.Count == 0) return null;
            // A single variant is returned without being recorded for the group key.
            if (variants.Count == 1) return variants[0];

            string previous;
            // A null key shares the empty-key slot. An unseen key leaves previous null, so the
            // first draw is always accepted.
            _lastSlotMessageByGroup.TryGetValue(slotGroupKey ?? string.Empty, out previous);

            string selected = null;
            // Up to six random draws, stopping at the first that differs from the last pick for
            // this key.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                selected = variants[random.Next(variants.Count)];
                if (!string.Equals(selected, previous, StringComparison.Ordinal)) break;
            }
            if (string.Equals(selected, previous, StringComparison.Ordinal))
            {
                // Round-robin fallback only if the random draw keeps repeating.
                int startIndex = random.Next(variants.Count);
                // Walks the list once from a random start and takes the first entry that differs
                // from previous. If every entry equals previous, selected stays the repeated
                // value.
                for (int i = 0; i < variants.Count; i++)
                {
                    string candidate = variants[(startIndex + i) % variants.Count];
                    if (!string.Equals(candidate, previous, StringComparison.Ordinal))
                    {
                        selected = candidate;
                        break;
                    }
                }
            }

            // Stores the pick so the next call with the same key avoids it.
            _lastSlotMessageByGroup[slotGroupKey ?? string.Empty] = selected;
            return selected;
        }

        private static void Show(QueuedMessage message)
        {
            int gameTime = Game.GameTime;
            // Starts a feed post whose body is the message text, added below as a player-name
            // substring.
            Function.Call(Hash.BEGIN_TEXT_COMMAND_THEFEED_POST, StringTable.TextSlot117());
            Function.Call(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME, message.Text ?? string.Empty);
            // The Voice value is passed as both the texture-dictionary and texture-name arguments
            // of the message-text post.
            Function.Call(Hash.END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT, message.Voice, message.Voice, false, 2, message.SpeakerName, message.Subject);
            Function.Call(Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER, false, true);
            if (message.ClearPrevious)
            {
                // The frontend sound plays only for messages flagged ClearPrevious;
                // MessageSplitter sets this only on the first part of a split message.
                Function.Call(Hash.PLAY_SOUND_FRONTEND, -1, StringTable.TextSlot3964(), StringTable.TextSlot3965(), true);
            }
            DebugUtils.Log(null,
                string.Format(StringTable.TextSlot3966(), message.Id, Math.Max(0, gameTime - message.DueTime)) +
                StringTable.TextSlot3960() + Preview(message.SpeakerName) +
                StringTable.TextSlot3961() + Preview(message.Subject) +
                StringTable.TextSlot3962() +
                string.Format(StringTable.TextSlot3967(), (message.Text ?? string.Empty).Length, Preview(message.Voice)) +
                string.Format(StringTable.TextSlot3968(), message.ClearPrevious, Preview(message.Text)));
        }

        private static string Preview(string text)
        {
            // Used only for log output: null becomes empty, and three string-table sequences are
            // replaced before logging.
            return (text ?? string.Empty)
                .Replace(StringTable.TextSlot3428(), StringTable.TextSlot3429())
                .Replace(StringTable.TextSlot63(), StringTable.TextSlot3427())
                .Replace(StringTable.TextSlot748(), StringTable.TextSlot3969());
        }

        private sealed class QueuedMessage
        {
            /// <summary>
            /// Sequence number from _nextMessageId; the first message gets 1.
            /// </summary>
            public int Id;
            public string SpeakerName;
            public string Subject;
            public string Text;
            public string Voice;
            public bool ClearPrevious;
            // GTA game time at which the message is shown.
            public int DueTime;
        }
    }

}
