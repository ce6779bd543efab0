namespace InteractV.Models
{
    /// <summary>
    /// A speech line scheduled to play at a specific tick offset.
    /// </summary>
    public class ScheduledSpeech
    {
        public string BankName { get; set; }
        /// <summary>
        /// The offset at which the line plays.
        /// </summary>
        public int Delay { get; set; }
        public int Chance { get; set; }
    }
}
