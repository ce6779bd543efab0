// Stand-in of the game host's script API (GTA.UI), written from this tree's callers; not the real library.
// Nothing is drawn: what the code shows (notifications, subtitles, help text, drawn text, markers, menus drawn
// by the LemonUI stand-in) is recorded as lines of text so a host program can print them.
//
// Hooks for a host program:
//   Screen.Entries             every entry recorded since the last TakeEntries, oldest first.
//   Screen.TakeEntries()       returns those entries and forgets them.
//   Screen.Record(kind, text)  records an entry (used by the other stand-ins).
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA.Math;

namespace GTA.UI
{
    /// <summary>Kind of a recorded screen entry.</summary>
    public enum ScreenEntryKind
    {
        /// <summary>A notification above the map.</summary>
        Notification,
        /// <summary>A subtitle at the bottom of the screen.</summary>
        Subtitle,
        /// <summary>Help text at the top left.</summary>
        HelpText,
        /// <summary>Text drawn this frame.</summary>
        Text,
        /// <summary>A menu drawn this frame.</summary>
        Menu,
    }

    /// <summary>One thing the code put on the screen.</summary>
    public sealed class ScreenEntry
    {
        internal ScreenEntry(ScreenEntryKind kind, string text)
        {
            Kind = kind;
            Text = text ?? string.Empty;
            GameTime = Game.GameTime;
        }

        /// <summary>What kind of entry.</summary>
        public ScreenEntryKind Kind { get; }

        /// <summary>Its text.</summary>
        public string Text { get; }

        /// <summary>Game time when it was shown.</summary>
        public int GameTime { get; }

        /// <inheritdoc />
        public override string ToString() => "[" + Kind + "] " + Text;
    }

    /// <summary>Screen output: subtitles, projection, and the record of what was shown.</summary>
    public static class Screen
    {
        private static readonly List<ScreenEntry> Recorded = new List<ScreenEntry>();

        private const float Width = 1280f;
        private const float Height = 720f;

        /// <summary>Every entry recorded since the last <see cref="TakeEntries"/>.</summary>
        public static IReadOnlyList<ScreenEntry> Entries => Recorded;

        /// <summary>Returns the recorded entries and forgets them.</summary>
        public static List<ScreenEntry> TakeEntries()
        {
            var list = new List<ScreenEntry>(Recorded);
            Recorded.Clear();
            return list;
        }

        /// <summary>Records an entry.</summary>
        public static void Record(ScreenEntryKind kind, string text)
        {
            Recorded.Add(new ScreenEntry(kind, text));
        }

        /// <summary>Shows a subtitle for a time.</summary>
        public static void ShowSubtitle(string message, int duration = 2500)
        {
            Record(ScreenEntryKind.Subtitle, message);
        }

        /// <summary>
        /// Projects a world position seen by the gameplay camera (60° wide) onto a 1280x720 screen;
        /// (0,0) when the point is behind the camera or off screen.
        /// </summary>
        public static PointF WorldToScreen(Vector3 position, bool scaleWidth = false)
        {
            Vector3 camPos = GameplayCamera.Position;
            Vector3 forward = GameplayCamera.Direction.Normalized;
            Vector3 right = Vector3.Cross(forward, Vector3.WorldUp).Normalized;
            Vector3 up = Vector3.Cross(right, forward);
            Vector3 d = position - camPos;
            float depth = Vector3.Dot(d, forward);
            if (depth <= 0.01f)
            {
                return PointF.Empty;
            }
            float focal = (Width / 2f) / (float)System.Math.Tan(System.Math.PI / 6.0);
            float x = Width / 2f + Vector3.Dot(d, right) / depth * focal;
            float y = Height / 2f - Vector3.Dot(d, up) / depth * focal;
            if (x < 0f || x > Width || y < 0f || y > Height)
            {
                return PointF.Empty;
            }
            return new PointF(x, y);
        }
    }

    /// <summary>Notifications above the map.</summary>
    public static class Notification
    {
        /// <summary>Posts a notification; returns its handle.</summary>
        public static int PostTicker(string message, bool isImportant, bool cacheMessage = true)
        {
            Screen.Record(ScreenEntryKind.Notification, message);
            return Screen.Entries.Count;
        }
    }

    /// <summary>Font of drawn text.</summary>
    public enum Font
    {
        /// <summary>The condensed font.</summary>
        ChaletComprimeCologne,
    }

    /// <summary>Alignment of drawn text.</summary>
    public enum Alignment
    {
        /// <summary>Centred on the position.</summary>
        Center,
        /// <summary>Starting at the position.</summary>
        Left,
    }

    /// <summary>A text drawn at a screen position.</summary>
    public sealed class TextElement
    {
        /// <summary>Creates a text element.</summary>
        public TextElement(string caption, PointF position, float scale, Color color, Font font, Alignment alignment)
        {
            Caption = caption;
            Position = position;
            Scale = scale;
            Color = color;
            Font = font;
            Alignment = alignment;
        }

        /// <summary>The text.</summary>
        public string Caption { get; set; }

        /// <summary>Screen position.</summary>
        public PointF Position { get; set; }

        /// <summary>Text size.</summary>
        public float Scale { get; set; }

        /// <summary>Text colour.</summary>
        public Color Color { get; set; }

        /// <summary>Font.</summary>
        public Font Font { get; set; }

        /// <summary>Alignment.</summary>
        public Alignment Alignment { get; set; }

        /// <summary>Whether the text has an outline.</summary>
        public bool Outline { get; set; }

        /// <summary>Draws the text this frame (records it).</summary>
        public void Draw()
        {
            Screen.Record(ScreenEntryKind.Text, Caption);
        }
    }
}
