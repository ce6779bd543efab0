/*
 * Breaks dialogue text into parts of at most 88 characters and queues each part through
 * DialogueQueue. SplitText repeatedly cuts the front of the trimmed text at the point FindCut
 * chooses, until the remainder fits. Say logs when a split happens and passes clearPrevious only
 * to the first part, so the alert sound plays once per line of dialogue. Null or blank text
 * produces no parts, so nothing is queued.
 */
using System;
using System.Collections.Generic;
using InteractV.Helpers;
using Localization;

namespace Support
{
    internal static class MessageSplitter
    {
        internal const int MaxLineLength = 88;

        public static void Say(
            InteractV.Configuration.Config config,
            string speakerName,
            string subject,
            string text,
            string voice,
            bool clearPrevious,
            DialogueQueue.MessagePriority priority = DialogueQueue.MessagePriority.Normal)
        {
            // For parts.Count == 1 the text is queued unchanged apart from trimming.
            List<string> parts = SplitText(text);
            if (parts.Count > 1)
            {
                DebugUtils.Log(config,
                    StringTable.TextSlot3970() + speakerName +
                    StringTable.TextSlot3961() + subject +
                    StringTable.TextSlot3962() +
                    string.Format(StringTable.TextSlot3971(), (text ?? string.Empty).Length, parts.Count, MaxLineLength));
            }
            for (int i = 0; i < parts.Count; i++)
            {
                // Every part keeps the same speaker, subject, voice and priority.
                DialogueQueue.Enqueue(speakerName, subject, parts[i], voice, clearPrevious && i == 0, priority);
            }
        }

        internal static List<string> SplitText(string text)
        {
            List<string> parts = new List<string>();
            string remaining = (text ?? string.Empty).Trim();
            while (remaining.Length > MaxLineLength)
            {
                // Each cut is at least 1, so every pass shortens the text and the loop ends.
                int cut = FindCut(remaining);
                string part = remaining.Substring(0, cut).Trim();
                if (part.Length > 0)
                {
                    parts.Add(part);
                }
                // Leading whitespace left at the cut is dropped, so the next part does not start
                // with a space.
                remaining = remaining.Substring(cut).TrimStart();
            }
            if (remaining.Length > 0)
            {
                parts.Add(remaining);
            }
            return parts;
        }

        // Prefer a sentence end in the second half of the line, else the last space, else a hard cut.
        private static int FindCut(string text)
        {
            // Inside SplitText the text is always longer than 88, so limit is 88.
            int limit = Math.Min(MaxLineLength, text.Length);
            // Looks for . ! ? or ; followed by whitespace at index 44 or later. Example: in a
            // 120-character text with a period at index 60 followed by a space, the cut is 61; the
            // first part is 61 characters and the 59-character rest fits.
            for (int i = limit - 1; i >= MaxLineLength / 2; i--)
            {
                char c = text[i];
                if (c == '.' || c == '!' || c == '?' || c == ';')
                {
                    if (i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]))
                    {
                        return i + 1;
                    }
                }
            }
            // Also checks index 88 itself: a space there means the first 88 characters fit
            // exactly.
            for (int i = limit; i > 0; i--)
            {
                if (i < text.Length && char.IsWhiteSpace(text[i]))
                {
                    return i;
                }
            }
            // With no usable break in the first 88 characters, a word is split at exactly 88.
            return limit;
        }
    }
}
