using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using InteractV.Configuration;

namespace InteractV.Runtime
{
    /// <summary>
    /// The registry of runtime-tunable state values. Each <see cref="TuningKnob"/> and its current
    /// value is read from the tuning file (&lt;StateTuning&gt; with one &lt;Knob group key labelEn labelFr
    /// default min max step unit value/&gt; per knob) and written back by <see cref="Save"/>. A key
    /// no knob defines reads as 0.
    /// </summary>
    public static class StateTuning
    {
        private static readonly List<TuningKnob> knobs = new List<TuningKnob>();
        private static readonly Dictionary<string, float> values = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static string filePath;
        private static bool loaded;
        private static DateTime loadedWriteTime;
        private static int nextFileCheck;
        private static int revision;

        /// <summary>
        /// Developer mode: the debug overlays of the states show, and the tuning file is re-read
        /// when it changes on disk.
        /// </summary>
        public static bool Enabled { get; set; }

        /// <summary>
        /// Goes up by one each time the values are (re)read, so states re-read their tuning only
        /// when it changed.
        /// </summary>
        public static int Revision
        {
            get
            {
                EnsureLoaded();
                return revision;
            }
        }

        /// <summary>The tuning file; setting it makes the next access read the new file.</summary>
        public static string FilePath
        {
            get { return filePath ?? (filePath = PathConfig.GetStateTuningPath()); }
            set
            {
                filePath = value;
                loaded = false;
            }
        }

        /// <summary>The current value of the knob with this key, or 0 when no knob has it.</summary>
        public static float Get(string key)
        {
            EnsureLoaded();
            return key != null && values.TryGetValue(key, out float value) ? value : 0f;
        }

        /// <summary><see cref="Get"/> rounded to the nearest whole number.</summary>
        public static int GetInt(string key)
        {
            return (int)Math.Round(Get(key), MidpointRounding.AwayFromZero);
        }

        /// <summary>The knobs of one panel group, in file order.</summary>
        public static IEnumerable<TuningKnob> KnobsIn(string group)
        {
            EnsureLoaded();
            return knobs.Where(knob => string.Equals(knob.Group, group, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>The key of a dive setting for one dive variant, e.g. variant 2 of "Drag" is "Drag.2".</summary>
        public static string DiveVariantKey(int variant, string key)
        {
            return key + "." + variant.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every knob with its current value to the tuning file. False when it could not be
        /// written.
        /// </summary>
        public static bool Save()
        {
            EnsureLoaded();
            try
            {
                var root = new XElement("StateTuning",
                    knobs.Select(knob => new XElement("Knob",
                        new XAttribute("group", knob.Group ?? string.Empty),
                        new XAttribute("key", knob.Key),
                        new XAttribute("labelEn", knob.LabelEn ?? string.Empty),
                        new XAttribute("labelFr", knob.LabelFr ?? string.Empty),
                        new XAttribute("default", Format(knob.Default)),
                        new XAttribute("min", Format(knob.Min)),
                        new XAttribute("max", Format(knob.Max)),
                        new XAttribute("step", Format(knob.Step)),
                        new XAttribute("unit", knob.Unit ?? string.Empty),
                        new XAttribute("value", Format(values[knob.Key])))));
                string directory = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                root.Save(FilePath);
                loadedWriteTime = File.GetLastWriteTimeUtc(FilePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the file on first use, and again while Enabled when its write time changed (looked
        /// at no more than once a second).
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded)
            {
                if (!Enabled || unchecked(Environment.TickCount - nextFileCheck) < 0)
                    return;
                nextFileCheck = unchecked(Environment.TickCount + 1000);
                if (!File.Exists(FilePath) || File.GetLastWriteTimeUtc(FilePath) == loadedWriteTime)
                    return;
            }
            Load();
        }

        /// <summary>
        /// A knob without a key is skipped and a repeated key replaces the earlier knob. A value
        /// outside min..max is clamped; a missing or unreadable value takes the default. A missing
        /// or unreadable file leaves no knobs.
        /// </summary>
        private static void Load()
        {
            loaded = true;
            nextFileCheck = unchecked(Environment.TickCount + 1000);
            knobs.Clear();
            values.Clear();
            try
            {
                if (File.Exists(FilePath))
                {
                    loadedWriteTime = File.GetLastWriteTimeUtc(FilePath);
                    XElement root = XDocument.Load(FilePath).Root;
                    foreach (XElement element in root?.Elements("Knob") ?? Enumerable.Empty<XElement>())
                    {
                        string key = element.Attribute("key")?.Value;
                        if (string.IsNullOrWhiteSpace(key))
                            continue;
                        float defaultValue = Read(element, "default", 0f);
                        var knob = new TuningKnob(element.Attribute("group")?.Value, key,
                            element.Attribute("labelEn")?.Value, element.Attribute("labelFr")?.Value,
                            defaultValue, Read(element, "min", float.MinValue), Read(element, "max", float.MaxValue),
                            Read(element, "step", 1f), element.Attribute("unit")?.Value);
                        knobs.RemoveAll(existing => string.Equals(existing.Key, key, StringComparison.OrdinalIgnoreCase));
                        knobs.Add(knob);
                        float value = Read(element, "value", defaultValue);
                        if (knob.Min <= knob.Max)
                            value = Math.Max(knob.Min, Math.Min(knob.Max, value));
                        values[key] = value;
                    }
                }
            }
            catch (Exception)
            {
                knobs.Clear();
                values.Clear();
            }
            revision++;
        }

        private static float Read(XElement element, string name, float fallback)
        {
            return float.TryParse(element.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? value : fallback;
        }

        private static string Format(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
