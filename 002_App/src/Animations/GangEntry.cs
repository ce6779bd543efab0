using InteractV.Enums;

namespace Animations
{
    /// <summary>One row of the affiliation menu: a gang and the name it is shown under.</summary>
    internal sealed class h
    {
        private readonly GangId gang;
        private readonly string displayName;

        public h(GangId gang, string displayName)
        {
            this.gang = gang;
            this.displayName = displayName ?? string.Empty;
        }

        /// <summary>The gang of the row.</summary>
        public GangId A()
        {
            return gang;
        }

        /// <summary>The name the row shows.</summary>
        public string a()
        {
            return displayName;
        }
    }
}
