using App.Reporting;

namespace InteractV.ConquestMatch
{
    /// <summary>
    /// The loadout kinds an operation's wording depends on, as values of the loadout's Kind.
    /// </summary>
    internal static class LoadoutKind
    {
        /// <summary>
        /// The crew comes on foot: the primary kind, which the script gives its vehicle-less
        /// reinforcement.
        /// </summary>
        public const Mood OnFoot = Mood.A;
    }
}
