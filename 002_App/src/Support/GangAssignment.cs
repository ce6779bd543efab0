using InteractV.Enums;

namespace Support
{
    /// <summary>Assignment of a gang to a strategy, with a label and a priority.</summary>
    internal sealed class GangAssignment
    {
        /// <summary>
        /// A gang paired with a strategy, a label and a priority.
        /// </summary>
        public GangId Gang;
        public Strategy Strategy;
        public string Label;
        public int Priority;
    }
}
