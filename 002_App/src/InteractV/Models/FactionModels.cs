using System.Collections.Generic;
using System.Xml.Serialization;

namespace InteractV.Models
{
    /// <summary>One need of a faction with its default value, decay and critical level.</summary>
    public class FactionNeedDef
    {
        public string Name { get; set; }
        /// <summary>
        /// Defaults apply when a definition leaves a field unset.
        /// </summary>
        public float Default { get; set; } = 50f;
        public float Decay { get; set; } = 0.1f;
        public float Critical { get; set; } = 30f;
    }

    /// <summary>Weapon tier ceiling and signature weapon.</summary>
    public class FactionAptitude
    {
        public int WeaponTierCeiling { get; set; } = 4;
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>One additive need change: the need rises by Add units.</summary>
    public class StrategyEffect
    {
        public string Need { get; set; }
        public float Add { get; set; }
    }

    /// <summary>Event type -> strategy effects.</summary>
    public class FactionEventModifier
    {
        public string EventType { get; set; }
        public List<StrategyEffect> Effects = new List<StrategyEffect>();
    }

    /// <summary>Top-level shape of a faction profile: the tick interval plus the
    /// event-modifier table.</summary>
    public class FactionProfileConfig
    {
        /// <summary>
        /// Default of 60000 between ticks.
        /// </summary>
        public int TickInterval { get; set; } = 60000;
        public List<FactionEventModifier> EventModifiers = new List<FactionEventModifier>();
    }

    /// <summary>Need-value state: gang reference -> need name -> value.</summary>
    public class FactionState
    {
        /// <summary>
        /// Dictionaries cannot be handled by XmlSerializer, so this is ignored and the state is
        /// saved through FactionStateXml.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, Dictionary<string, float>> Needs =
            new Dictionary<string, Dictionary<string, float>>(System.StringComparer.OrdinalIgnoreCase);
    }

    public class FactionNeedXml
    {
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("value")] public float Value;
    }

    public class FactionEntryXml
    {
        [XmlAttribute("gang")] public string GangRef;
        [XmlElement("Need")] public List<FactionNeedXml> Needs = new List<FactionNeedXml>();
    }

    [XmlRoot("FactionState")]
    public class FactionStateXml
    {
        /// <summary>
        /// Each Faction element is one gang with its list of Need elements, the savable form of
        /// FactionState.
        /// </summary>
        [XmlElement("Faction")] public List<FactionEntryXml> Factions = new List<FactionEntryXml>();
    }
}
