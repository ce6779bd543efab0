namespace InteractV.Models
{
    /// <summary>Model and weapon of a starting recruit.</summary>
    public sealed class StartingRecruitSpec
    {
        /// <summary>
        /// Empty strings, not null, when unset.
        /// </summary>
        public string Model { get; set; } = string.Empty;
        public string Weapon { get; set; } = string.Empty;
    }
}
