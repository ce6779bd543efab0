/*
 * Wraps a trimmed group name in a value type whose equality and hashing ignore case. It provides
 * predefined instances for the known groups and uses an empty name to mean no group.
 */
using System;

namespace InteractV.Enums
{
    /// <summary>
    /// Stable, definition-driven group identifier.
    /// </summary>
    public readonly struct GangId : IEquatable<GangId>
    {
        /// <summary>
        /// A null, empty or whitespace name is stored as the empty string, so new GangId("  ") ==
        /// None.
        /// </summary>
        public static readonly GangId None       = new GangId("");
        public static readonly GangId Civil       = new GangId("Civil");
        public static readonly GangId Family      = new GangId("Family");
        public static readonly GangId Ballas      = new GangId("Ballas");
        public static readonly GangId Vagos       = new GangId("Vagos");
        public static readonly GangId Salva       = new GangId("Salva");
        public static readonly GangId Lost        = new GangId("Lost");
        public static readonly GangId Korean      = new GangId("Korean");
        public static readonly GangId Armenian    = new GangId("Armenian");
        public static readonly GangId Cop         = new GangId("Cop");
        public static readonly GangId Commercial  = new GangId("Commercial");
        public static readonly GangId Bum         = new GangId("Bum");
        public static readonly GangId Army        = new GangId("Army");
        public static readonly GangId Ambulance   = new GangId("Ambulance");

        /// <summary>
        /// Lists the thirteen predefined groups, excluding None.
        /// </summary>
        public static readonly GangId[] Known = new GangId[]
        {
            Civil, Family, Ballas, Vagos, Salva, Lost,
            Korean, Armenian, Cop, Commercial, Bum, Army, Ambulance
        };

        private readonly string _ref;
        public string Ref => _ref;

        public GangId(string refName)
        {
            // Trimming makes new GangId(" Ballas ") equal to Ballas.
            _ref = string.IsNullOrWhiteSpace(refName) ? "" : refName.Trim();
        }

        public bool IsNone => string.IsNullOrEmpty(Ref);

        /// <summary>
        /// default(GangId) never runs the constructor and leaves Ref null, so the ?? "" makes it
        /// compare equal to None.
        /// </summary>
        public bool Equals(GangId other) =>
            string.Equals(Ref ?? "", other.Ref ?? "", StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) =>
            obj is GangId other && Equals(other);

        /// <summary>
        /// Lowercasing keeps the hash in step with the case-insensitive Equals, so "ballas" and
        /// "Ballas" hash alike as dictionary keys.
        /// </summary>
        public override int GetHashCode() =>
            (Ref ?? "").ToLowerInvariant().GetHashCode();

        public static bool operator ==(GangId a, GangId b) => a.Equals(b);
        public static bool operator !=(GangId a, GangId b) => !a.Equals(b);
        public override string ToString() => Ref ?? "";
    }
}
