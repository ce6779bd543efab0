namespace InteractV.Configuration
{
    /// <summary>
    /// Parsed SpeechBank.xml config: one entry per speech key carrying its gossip lines and
    /// whether it can trigger a "nearby bystander overhears" reaction.
    /// </summary>
    public class SpeechBankEntry
    {
        /// <summary>
        /// Default speech key used when the config gives none.
        /// </summary>
        public string[] Speeches = { "SPEECH_DRUNK_WHERE_TO" };
        public int BystanderChance;
        /// <summary>
        /// Default event type and radius in metres for the overheard reaction; a chance of zero by
        /// default means no reaction unless configured.
        /// </summary>
        public int BystanderEventType = 116;
        public float BystanderRadius = 15f;
    }
}
