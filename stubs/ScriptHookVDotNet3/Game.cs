// Stand-in of the game host's script API (Game, Script, ScriptSettings, GameplayCamera), written from this tree's
// callers; not the real library.
//
// Hooks for a host program (the tree itself never calls these):
//   script.RaiseTick()               runs one frame: Game.AdvanceFrame(script.Interval or the frame time), then Tick.
//   script.RaiseTickInFrame()        raises Tick in a frame the host began with Game.AdvanceFrame (several scripts
//                                    share one frame).
//   script.RaiseKeyDown(KeyEventArgs) / script.RaiseKeyUp(KeyEventArgs)   raise KeyDown / KeyUp.
//   script.RaiseAborted()            raises Aborted (the host unloads the script).
//   Game.AdvanceFrame(int ms)        moves Game.GameTime on by ms, sets Game.LastFrameTime, and ends the frame's
//                                    control state (just-pressed, just-released and disabled controls are cleared).
//   Game.PressControl(Control)       the control counts as just pressed (until the next frame) and pressed (until released).
//   Game.ReleaseControl(Control)     the control is no longer pressed; a held one counts as just released until the
//                                    next frame.
//   Game.SetControlValue(Control, v) the value (-1..1) an axis control reads until set again (0: centred).
//   Game.UserInput                   the text the next Game.GetUserInput returns (null: none given, it returns "").
//   Game.FrameTimeMs                 length of a frame in milliseconds (default 33).
// Script.Wait and Script.Yield do not yield (there is no script thread here): they let the time of a frame (or
// the time asked) pass on the game clock and return.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA.Math;

namespace GTA
{
    /// <summary>Game-wide state: clock, player, controls.</summary>
    public static class Game
    {
        private static readonly HashSet<Control> Pressed = new HashSet<Control>();
        private static readonly HashSet<Control> JustPressed = new HashSet<Control>();
        private static readonly HashSet<Control> JustReleased = new HashSet<Control>();
        private static readonly HashSet<Control> Disabled = new HashSet<Control>();
        private static readonly Dictionary<Control, float> AxisValues = new Dictionary<Control, float>();
        private static Player _player;

        /// <summary>Milliseconds since the game started; moved on by the host's frames.</summary>
        public static int GameTime { get; private set; }

        /// <summary>Seconds the last frame took.</summary>
        public static float LastFrameTime { get; private set; } = 0.033f;

        /// <summary>Length of a frame in milliseconds.</summary>
        public static int FrameTimeMs { get; set; } = 33;

        /// <summary>Speed of game time (1 = normal).</summary>
        public static float TimeScale { get; set; } = 1f;

        /// <summary>Whether the game is paused.</summary>
        public static bool IsPaused { get; set; }

        /// <summary>The text the next on-screen keyboard returns (null: none given, the keyboard returns "").</summary>
        public static string UserInput { get; set; }

        /// <summary>The player.</summary>
        public static Player Player => _player ?? (_player = new Player());

        /// <summary>Moves the clock on by a frame of the given length and ends the frame's control state.</summary>
        public static void AdvanceFrame(int milliseconds)
        {
            int ms = System.Math.Max(0, milliseconds);
            GameTime += ms;
            LastFrameTime = ms / 1000f;
            Movement.Step();
            JustPressed.Clear();
            JustReleased.Clear();
            Disabled.Clear();
        }

        internal static void ResetClock()
        {
            GameTime = 0;
            Pressed.Clear();
            JustPressed.Clear();
            JustReleased.Clear();
            Disabled.Clear();
            AxisValues.Clear();
        }

        /// <summary>Presses a control: just pressed this frame, pressed until released.</summary>
        public static void PressControl(Control control)
        {
            Pressed.Add(control);
            JustPressed.Add(control);
        }

        /// <summary>Releases a control: a held one counts as just released until the next frame.</summary>
        public static void ReleaseControl(Control control)
        {
            if (Pressed.Remove(control))
            {
                JustReleased.Add(control);
            }
        }

        /// <summary>Whether a control was pressed this frame (false when disabled this frame).</summary>
        public static bool IsControlJustPressed(Control control) => JustPressed.Contains(control) && !Disabled.Contains(control);

        /// <summary>Whether a control is held (false when disabled this frame).</summary>
        public static bool IsControlPressed(Control control) => Pressed.Contains(control) && !Disabled.Contains(control);

        /// <summary>Whether a control was pressed this frame, disabled or not.</summary>
        internal static bool IsControlJustPressedEvenIfDisabled(Control control) => JustPressed.Contains(control);

        /// <summary>Whether a control is held, disabled or not.</summary>
        internal static bool IsControlPressedEvenIfDisabled(Control control) => Pressed.Contains(control);

        /// <summary>Whether a control was released this frame, disabled or not.</summary>
        internal static bool IsControlJustReleasedEvenIfDisabled(Control control) => JustReleased.Contains(control);

        /// <summary>Sets the value (-1..1) an axis control reads until set again (host hook; 0: centred).</summary>
        public static void SetControlValue(Control control, float value)
        {
            AxisValues[control] = System.Math.Max(-1f, System.Math.Min(1f, value));
        }

        /// <summary>The value of a control: its axis value when one is set, else 1 when pressed and 0 when not (0 when disabled, unless asked even if disabled).</summary>
        internal static float ControlNormal(Control control, bool evenIfDisabled)
        {
            if (!evenIfDisabled && Disabled.Contains(control))
            {
                return 0f;
            }
            if (AxisValues.TryGetValue(control, out float value) && value != 0f)
            {
                return value;
            }
            return Pressed.Contains(control) ? 1f : 0f;
        }

        /// <summary>Disables a control for this frame.</summary>
        public static void DisableControlThisFrame(Control control)
        {
            Disabled.Add(control);
        }

        /// <summary>Shows the on-screen keyboard and returns what the player typed (the host's <see cref="UserInput"/>).</summary>
        public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
        {
            string text = UserInput;
            UserInput = null;
            if (text == null)
            {
                return string.Empty;
            }
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    /// <summary>The gameplay camera: it looks over the player's character, the way the character faces.</summary>
    public static class GameplayCamera
    {
        /// <summary>Camera position.</summary>
        public static Vector3 Position
        {
            get
            {
                Ped c = Game.Player.Character;
                return c.Position - c.ForwardVector * 3f + new Vector3(0f, 0f, 1f);
            }
        }

        /// <summary>Direction the camera looks.</summary>
        public static Vector3 Direction => Game.Player.Character.ForwardVector;

        /// <summary>Direction the camera looks.</summary>
        public static Vector3 ForwardVector => Direction;
    }

    /// <summary>Base of a script the host runs: it raises the events once per frame and on key presses.</summary>
    public abstract class Script
    {
        /// <summary>Raised every frame.</summary>
        public event EventHandler Tick;

        /// <summary>Raised when a key goes down.</summary>
        public event KeyEventHandler KeyDown;

        /// <summary>Raised when a key goes up.</summary>
        public event KeyEventHandler KeyUp;

        /// <summary>Raised when the host stops the script.</summary>
        public event EventHandler Aborted;

        /// <summary>Milliseconds between ticks (0: every frame).</summary>
        public int Interval { get; set; }

        /// <summary>Runs a frame: moves the clock on, then raises <see cref="Tick"/>.</summary>
        public void RaiseTick()
        {
            Game.AdvanceFrame(Interval > 0 ? Interval : Game.FrameTimeMs);
            RaiseTickInFrame();
        }

        /// <summary>Raises <see cref="Tick"/> in a frame the host already began with <see cref="Game.AdvanceFrame"/>.</summary>
        public void RaiseTickInFrame()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Raises <see cref="KeyDown"/>.</summary>
        public void RaiseKeyDown(KeyEventArgs e)
        {
            KeyDown?.Invoke(this, e);
        }

        /// <summary>Raises <see cref="KeyUp"/>.</summary>
        public void RaiseKeyUp(KeyEventArgs e)
        {
            KeyUp?.Invoke(this, e);
        }

        /// <summary>Raises <see cref="Aborted"/>.</summary>
        public void RaiseAborted()
        {
            Aborted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Lets the given time pass (at least a frame) on the game clock; returns at once.</summary>
        public static void Wait(int ms)
        {
            Game.AdvanceFrame(System.Math.Max(ms, Game.FrameTimeMs));
        }

        /// <summary>Lets a frame pass on the game clock; returns at once.</summary>
        public static void Yield()
        {
            Wait(0);
        }
    }

    /// <summary>An ini file: sections of key=value lines. Reads on load, writes on save.</summary>
    public sealed class ScriptSettings
    {
        private readonly string _path;
        private readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _sections =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        private ScriptSettings(string path)
        {
            _path = path;
        }

        /// <summary>Reads an ini file (a missing file gives empty settings that <see cref="Save"/> creates).</summary>
        public static ScriptSettings Load(string filename)
        {
            var settings = new ScriptSettings(filename);
            if (!File.Exists(filename))
            {
                return settings;
            }
            List<KeyValuePair<string, string>> section = settings.Section(string.Empty, true);
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("//"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = settings.Section(line.Substring(1, line.Length - 2).Trim(), true);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                int found = section.FindIndex(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
                if (found >= 0)
                {
                    section[found] = new KeyValuePair<string, string>(key, value);
                }
                else
                {
                    section.Add(new KeyValuePair<string, string>(key, value));
                }
            }
            return settings;
        }

        private List<KeyValuePair<string, string>> Section(string name, bool create)
        {
            foreach (var s in _sections)
            {
                if (string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return s.Value;
                }
            }
            if (!create)
            {
                return null;
            }
            var list = new List<KeyValuePair<string, string>>();
            _sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(name, list));
            return list;
        }

        /// <summary>The value of a key, or the default when the key is missing or does not convert.</summary>
        public T GetValue<T>(string section, string name, T defaultValue)
        {
            var list = Section(section ?? string.Empty, false);
            if (list == null)
            {
                return defaultValue;
            }
            int found = list.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            if (found < 0)
            {
                return defaultValue;
            }
            string text = list[found].Value;
            try
            {
                Type type = typeof(T);
                if (type == typeof(string))
                {
                    return (T)(object)text;
                }
                if (type.IsEnum)
                {
                    return (T)Enum.Parse(type, text, true);
                }
                if (type == typeof(bool))
                {
                    if (text == "1") return (T)(object)true;
                    if (text == "0") return (T)(object)false;
                    return (T)(object)bool.Parse(text);
                }
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        /// <summary>Sets the value of a key (written by <see cref="Save"/>).</summary>
        public void SetValue<T>(string section, string name, T value)
        {
            var list = Section(section ?? string.Empty, true);
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            int found = list.FindIndex(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            if (found >= 0)
            {
                list[found] = new KeyValuePair<string, string>(list[found].Key, text);
            }
            else
            {
                list.Add(new KeyValuePair<string, string>(name, text));
            }
        }

        /// <summary>Writes the settings back to their file; false when it cannot be written.</summary>
        public bool Save()
        {
            try
            {
                var lines = new List<string>();
                foreach (var s in _sections)
                {
                    if (s.Key.Length == 0 && s.Value.Count == 0)
                    {
                        continue;
                    }
                    if (s.Key.Length > 0)
                    {
                        if (lines.Count > 0)
                        {
                            lines.Add(string.Empty);
                        }
                        lines.Add("[" + s.Key + "]");
                    }
                    lines.AddRange(s.Value.Select(p => p.Key + " = " + p.Value));
                }
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllLines(_path, lines);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
