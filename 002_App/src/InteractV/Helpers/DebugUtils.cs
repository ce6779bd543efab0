/*
 * Debug drawing and logging helpers for the mod. Lines, cross markers, boxes and floating text are
 * drawn through game natives and the UI text element. Log calls pass the message and the current
 * game time to FileLogger. Drawing calls catch their own exceptions, so a failing native does not
 * reach the caller. DrawDebugText is the only drawing method that checks Level; every other draw
 * call runs whatever the level is. LogState remembers the last message per key, so an unchanged
 * state is logged only once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using App.Reporting;

namespace InteractV.Helpers
{
    /// <summary>
    /// In-world / on-screen debug markers and logging helpers.
    /// Debug text is gated behind DebugUtils.Level.
    /// </summary>
    public static class DebugUtils
    {
        /// <summary>Master toggle for debug drawing.</summary>
        public static DebugLevel Level = DebugLevel.OFF;

        public static bool ShowPedGroups;
        /// <summary>
        /// Set to true by the first exception from either DrawWorldText or DrawTextAt, and never
        /// reset in this class.
        /// </summary>
        private static bool _worldTextWarned;
        public static bool IsActive => Level != DebugLevel.OFF;

        /// <summary>Cycle the debug level.</summary>
        public static void CycleLevel()
        {
            // Cycles OFF → FULL → COMPACT → OFF; any other DebugLevel value jumps to FULL.
            if (Level == DebugLevel.OFF) Level = DebugLevel.FULL;
            else if (Level == DebugLevel.FULL) Level = DebugLevel.COMPACT;
            else if (Level == DebugLevel.COMPACT) Level = DebugLevel.OFF;
            else Level = DebugLevel.FULL;
        }

        /// <summary>Draw a 3D line in the world.</summary>
        public static void DrawLine(Vector3 from, Vector3 to, Color color)
        {
            try
            {
                // Color channels are passed to the native as their 0–255 byte values, alpha last.
                Function.Call(Hash.DRAW_LINE, from.X, from.Y, from.Z, to.X, to.Y, to.Z, color.R, color.G, color.B, color.A);
            }
            catch { }
        }

        /// <summary>Cross marker for a position.</summary>
        public static void DrawSpot(Vector3 at, Color color, float size = 0.08f)
        {
            // Three axis-aligned lines, each 2 × size long and centred on the point; the default
            // 0.08 gives a 0.16-unit cross.
            DrawLine(at - new Vector3(size, 0, 0), at + new Vector3(size, 0, 0), color);
            DrawLine(at - new Vector3(0, size, 0), at + new Vector3(0, size, 0), color);
            DrawLine(at - new Vector3(0, 0, size), at + new Vector3(0, 0, size), color);
        }

        /// <summary>2D floating text above a ped (Drawing in screen space).</summary>
        public static void DrawDebugText(Ped p, string text, Color color, float yOffset = 0f)
        {
            // Only the level gate is added here; the existence and on-screen checks are left to
            // DrawWorldText.
            if (Level == DebugLevel.OFF) return;
            DrawWorldText(p, text, color, yOffset);
        }

        /// <summary>Draw visible world text above a ped without requiring the debug level.</summary>
        public static void DrawWorldText(Ped p, string text, Color color, float yOffset = 0f)
        {
            // A missing or deleted ped draws nothing rather than throwing inside the try.
            if (p == null || !p.Exists()) return;
            try
            {
                // Anchors the text 2.2 units above the ped's position plus yOffset, so callers can
                // stack several lines over one ped by passing different offsets.
                PointF sp = Screen.WorldToScreen(p.Position + new Vector3(0f, 0f, 2.2f + yOffset));
                // A (0,0) projection is treated as not visible, so the text is skipped instead of
                // being drawn in the top-left corner.
                if (sp.X != 0 || sp.Y != 0)
                {
                    // Uses a fixed scale of 0.30, unlike DrawTextAt, which takes the scale as a
                    // parameter.
                    TextElement t = new TextElement(text, sp, 0.30f, color, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center) { Outline = true };
                    t.Draw();
                }
            }
            catch (Exception ex)
            {
                // The flag changes only on the first failure; later exceptions are swallowed
                // without any further effect.
                if (!_worldTextWarned)
                {
                    _worldTextWarned = true;
                }
            }
        }

        /// <summary>Draw a marker (Cylinder/Sphere native).</summary>
        public static void DrawMarker(MarkerType type, Vector3 at, Vector3 scale, Color color)
        {
            try
            {
                // The rotation and direction vectors are passed as zeros, so only the position,
                // scale and colour vary between calls.
                Function.Call(Hash.DRAW_MARKER, (int)type, at.X, at.Y, at.Z, 0f, 0f, 0f, 0f, 0f, 0f, scale.X, scale.Y, scale.Z, color.R, color.G, color.B, color.A, false, false, 2, false, null, null, false);
            }
            catch { }
        }

        /// <summary>World-space text renderer.</summary>
        public static void DrawTextAt(Vector3 worldPos, string text, Color color, float scale = 0.30f)
        {
            try
            {
                PointF sp = Screen.WorldToScreen(worldPos);
                // Same (0,0) off-screen rule as DrawWorldText, but applied to any world position
                // rather than to a ped.
                if (sp.X == 0 && sp.Y == 0) return;
                TextElement t = new TextElement(text, sp, scale, color, GTA.UI.Font.ChaletComprimeCologne, Alignment.Center) { Outline = true };
                t.Draw();
            }
            catch (Exception ex)
            {
                if (!_worldTextWarned)
                {
                    _worldTextWarned = true;
                }
            }
        }

        /// <summary>Draw the edges of a bounding box around an entity.</summary>
        public static void DrawBox(Entity entity, Color color)
        {
            if (entity == null || !entity.Exists()) return;
            try
            {
                Vector3 min, max;
                // Min and max are model-space extents, so the corners below are converted to world
                // space through the entity's own offset.
                entity.Model.GetDimensions(out min, out max);
                Vector3[] corners = new Vector3[8];
                // Corners 0–3 trace the bottom face (min.Z) and 4–7 the top face (max.Z) in the
                // same order, so corner n sits directly below corner n+4. Because each corner goes
                // through GetOffsetPosition, the box follows the entity's rotation.
                corners[0] = entity.GetOffsetPosition(new Vector3(min.X, min.Y, min.Z));
                corners[1] = entity.GetOffsetPosition(new Vector3(max.X, min.Y, min.Z));
                corners[2] = entity.GetOffsetPosition(new Vector3(max.X, max.Y, min.Z));
                corners[3] = entity.GetOffsetPosition(new Vector3(min.X, max.Y, min.Z));
                corners[4] = entity.GetOffsetPosition(new Vector3(min.X, min.Y, max.Z));
                corners[5] = entity.GetOffsetPosition(new Vector3(max.X, min.Y, max.Z));
                corners[6] = entity.GetOffsetPosition(new Vector3(max.X, max.Y, max.Z));
                corners[7] = entity.GetOffsetPosition(new Vector3(min.X, max.Y, max.Z));
                // Four edges of the bottom face.
                DrawLine(corners[0], corners[1], color);
                DrawLine(corners[1], corners[2], color);
                DrawLine(corners[2], corners[3], color);
                DrawLine(corners[3], corners[0], color);
                // Four edges of the top face.
                DrawLine(corners[4], corners[5], color);
                DrawLine(corners[5], corners[6], color);
                DrawLine(corners[6], corners[7], color);
                DrawLine(corners[7], corners[4], color);
                // Four vertical edges joining each bottom corner to the top corner above it,
                // giving twelve edges in all.
                DrawLine(corners[0], corners[4], color);
                DrawLine(corners[1], corners[5], color);
                DrawLine(corners[2], corners[6], color);
                DrawLine(corners[3], corners[7], color);
            }
            catch { }
        }

        // ----- Logging -----

        /// <summary>Primary log entry — writes to the log file.</summary>
        public static void Log(InteractV.Configuration.Config config, string msg)
        {
            // The message is stamped with the current game time in milliseconds.
            FileLogger.Write(msg, GTA.Game.GameTime);
        }

        /// <summary>Log and flush the log file immediately.</summary>
        public static void LogFlush(InteractV.Configuration.Config config, string msg)
        {
            Log(config, msg);
            // Log runs first, so the flush also pushes out the message just written.
            FileLogger.Flush();
        }

        // ----- Edge-detected log dedup -----
        private static readonly Dictionary<string, string> _lastStateMsg = new Dictionary<string, string>();

        /// <summary>Emit <paramref name="msg"/> ONLY when its content differs from what was
        /// last emitted under <paramref name="key"/>.</summary>
        public static void LogState(InteractV.Configuration.Config config, string key, string msg)
        {
            // A null key is stored under the empty key, so null and "" share one dedup slot.
            if (key == null) key = string.Empty;
            // Example: LogState(c, "door", "open") twice logs once; then "closed" logs, and a
            // later "open" logs again, because only the previous message is compared.
            if (_lastStateMsg.TryGetValue(key, out string prev) && prev == msg) return;
            // The dictionary gains one entry per distinct key and is only trimmed by ForgetState.
            _lastStateMsg[key] = msg;
            Log(config, msg);
        }

        /// <summary>Drop the dedup memory for <paramref name="key"/> so the next LogState emits.</summary>
        public static void ForgetState(string key)
        {
            // A null key is ignored here, whereas LogState stores null under the empty key, so
            // that entry must be cleared with ForgetState(string.Empty).
            if (key != null) _lastStateMsg.Remove(key);
        }

        /// <summary>Detailed log — writes to the log file.</summary>
        public static void LogDetailed(InteractV.Configuration.Config config, string msg)
        {
            // Writes exactly as Log does; the file output is identical.
            FileLogger.Write(msg, GTA.Game.GameTime);
        }

        /// <summary>File-only log entry.</summary>
        public static void FileLog(InteractV.Configuration.Config config, string msg)
        {
            // Same file write as Log and LogDetailed.
            FileLogger.Write(msg, GTA.Game.GameTime);
        }

    }
}
