using System.Collections.Generic;
using GTA.Math;

namespace InteractV.Configuration
{
    /// <summary>
    /// Represents a single position in a gang zone with heading information.
    /// </summary>
    public sealed class GangZonePosition
    {
        /// <summary>X coordinate in world space.</summary>
        public float X;

        /// <summary>Y coordinate in world space.</summary>
        public float Y;

        /// <summary>Z coordinate in world space.</summary>
        public float Z;

        /// <summary>Heading in degrees.</summary>
        public float Heading;

        /// <summary>Converts this position to a Vector3.</summary>
        public Vector3 ToVector3() => new Vector3(X, Y, Z);

        /// <summary>Whether this position belongs to a scenario.</summary>
        public bool InScenario;
    }

    /// <summary>
    /// Represents a gang zone spot for NPC spawning.
    /// </summary>
    public sealed class GangSpot
    {
        /// <summary>Name/identifier of this gang spot.</summary>
        public string SpotId;

        /// <summary>Zone identifier.</summary>
        public string Zone;

        /// <summary>Owner gang reference.</summary>
        public string OwnerRefName;

        /// <summary>
        /// A plain backing field with no logic; it is never set by the spot itself.
        /// </summary>
        private string _previousOwner;

        public string PreviousOwner
        {
            get => _previousOwner;
            set => _previousOwner = value;
        }

        /// <summary>Center X coordinate of the spot.</summary>
        public float CenterX;

        /// <summary>Center Y coordinate of the spot.</summary>
        public float CenterY;

        /// <summary>Center Z coordinate of the spot.</summary>
        public float CenterZ;

        /// <summary>List of available spawn positions with heading information.</summary>
        public List<GangZonePosition> Positions = new List<GangZonePosition>();

        /// <summary>Gets the center position as a Vector3.</summary>
        public Vector3 GetCenter() => new Vector3(CenterX, CenterY, CenterZ);
    }
}
