using InteractV.Enums;

namespace Animations
{
    /// <summary>One row of the affiliation menu: a gang and the name it is shown under.</summary>
    internal sealed class GangEntry
    {
        private readonly GangId gang;
        private readonly string displayName;

        public GangEntry(GangId gang, string displayName)
        {
            this.gang = gang;
            this.displayName = displayName ?? string.Empty;
        }

        /// <summary>The gang of the row.</summary>
        public GangId GetGang()
        {
            return gang;
        }

        /// <summary>The name the row shows.</summary>
        public string GetDisplayName()
        {
            return displayName;
        }
    }
}
