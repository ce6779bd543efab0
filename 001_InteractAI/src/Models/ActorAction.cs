using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace InteractAI.Models
{
    /// <summary>
    /// What one actor does during a step: &lt;Actor id="A" action="APPROACH" target="B" stopDist="2.5"/&gt;.
    /// Every attribute but id, action and target is a parameter; Speech and FileSpeech children
    /// schedule lines, and any other child element is a parameter holding its text.
    /// </summary>
    public class ActorAction
    {
        public string Type { get; set; }
        public string Target { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public List<ScheduledSpeech> SpeechSchedule { get; set; } = new List<ScheduledSpeech>();
        public List<ScheduledFileSpeech> FileSpeechSchedule { get; set; } = new List<ScheduledFileSpeech>();

        /// <summary>
        /// Milliseconds after the step starts before the action begins (delay="..."); 0 when unset.
        /// </summary>
        public int Delay => GetInt("delay", 0);

        /// <summary>
        /// With blocking="true" the step ends when its blocking actions are done, whatever the
        /// other actors do.
        /// </summary>
        public bool IsBlocking => GetBool("blocking", false);

        public static ActorAction FromXml(XElement elem)
        {
            var action = new ActorAction
            {
                Type = elem.Attribute("action")?.Value?.ToUpper() ?? "IDLE",
                Target = elem.Attribute("target")?.Value
            };
            action.ReadParameters(elem, "id", "action", "target");
            return action;
        }

        /// <summary>
        /// Copies the element's attributes (except the named ones) and children into Parameters
        /// and the speech schedules.
        /// </summary>
        protected void ReadParameters(XElement elem, params string[] skipped)
        {
            foreach (var attr in elem.Attributes())
            {
                if (!skipped.Contains(attr.Name.LocalName))
                    Parameters[attr.Name.LocalName] = attr.Value;
            }

            foreach (var child in elem.Elements())
            {
                if (child.Name == "Speech")
                {
                    SpeechSchedule.Add(new ScheduledSpeech
                    {
                        BankName = child.Attribute("bank")?.Value,
                        Delay = ParseInt(child.Attribute("delay")?.Value, 0),
                        Chance = ParseInt(child.Attribute("chance")?.Value, 100)
                    });
                }
                else if (child.Name == "FileSpeech")
                {
                    var speech = new ScheduledFileSpeech
                    {
                        FileName = child.Attribute("file")?.Value,
                        Delay = ParseInt(child.Attribute("delay")?.Value, 0),
                        Chance = ParseInt(child.Attribute("chance")?.Value, 100),
                        AnimDict = child.Attribute("animDict")?.Value,
                        AnimName = child.Attribute("animName")?.Value,
                        TtsText = child.Attribute("text")?.Value,
                        Voice = child.Attribute("voice")?.Value,
                        Fallback = child.Attribute("fallback")?.Value
                    };
                    speech.FileType = child.Attribute("fileType")?.Value ?? speech.FileType;
                    speech.IsTts = speech.TtsText != null;
                    speech.Cached = !string.Equals(child.Attribute("cached")?.Value, "false", StringComparison.OrdinalIgnoreCase);
                    FileSpeechSchedule.Add(speech);
                }
                else
                {
                    Parameters[child.Name.LocalName] = child.Value;
                }
            }
        }

        public string GetParam(string key, string defaultValue)
        {
            return key != null && Parameters != null && Parameters.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// The options of a parameter written as "one|two|three"; none when it is missing or empty.
        /// </summary>
        public string[] GetParamOptions(string key)
        {
            string value = GetParam(key, null);
            if (string.IsNullOrEmpty(value))
                return new string[0];
            return value.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        public int GetInt(string key, int defaultValue)
        {
            return ParseInt(GetParam(key, null), defaultValue);
        }

        public float GetFloat(string key, float defaultValue)
        {
            return float.TryParse(GetParam(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                ? result : defaultValue;
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return bool.TryParse(GetParam(key, null), out bool result) ? result : defaultValue;
        }

        private static int ParseInt(string value, int defaultValue)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
                ? result : defaultValue;
        }
    }

    /// <summary>
    /// One weighted reaction of an &lt;Allies&gt; block: &lt;Reaction type="HOLD" chance="60"/&gt;.
    /// </summary>
    public class AllyReactionOption : ActorAction
    {
        public new Enums.AllyReactionType Type { get; set; }
        public int Chance { get; set; } = 100;

        public static new AllyReactionOption FromXml(XElement elem)
        {
            // An unknown reaction type drops the option rather than guessing one.
            if (!Enum.TryParse(elem.Attribute("type")?.Value, true, out Enums.AllyReactionType type))
                return null;
            var option = new AllyReactionOption { Type = type, Chance = ParseChance(elem.Attribute("chance")?.Value) };
            option.ReadParameters(elem, "type", "chance");
            return option;
        }

        private static int ParseChance(string value)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 100;
        }
    }

    /// <summary>
    /// The reactions one team's allies pick from during a step: &lt;Allies team="A"&gt;.
    /// </summary>
    public class AllyDirective
    {
        public string Team { get; set; }
        public List<AllyReactionOption> Options { get; set; } = new List<AllyReactionOption>();

        public static AllyDirective FromXml(XElement elem)
        {
            var directive = new AllyDirective { Team = elem.Attribute("team")?.Value };
            foreach (var reaction in elem.Elements("Reaction"))
            {
                var option = AllyReactionOption.FromXml(reaction);
                if (option != null)
                    directive.Options.Add(option);
            }
            return directive;
        }
    }
}
