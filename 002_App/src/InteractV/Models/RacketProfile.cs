namespace InteractV.Models
{
    // One gang's extortion profile.
    public class RacketProfile
    {
        public bool Greedy { get; set; }

        /// <summary>Inclusive bounds on demands per roll.</summary>
        public int DemandsMin { get; set; } = 1;
        /// <summary>
        /// Both default to 1, so an unauthored profile makes exactly one demand.
        /// </summary>
        public int DemandsMax { get; set; } = 1;
    }
}
