/*
 * Holds an alias with a position and heading. Each coordinate property reads and writes its own
 * private backing field, and every member is public and settable.
 */
using System.Xml.Serialization;

namespace InteractV.Models
{
    // A hospital respawn candidate.
    public sealed class HospitalSpawnDefinition
    {
        private float x;
        private float y;
        private float z;
        private float heading;

        public string Alias { get; set; } = string.Empty;

        public float X { get => x; set => x = value; }

        public float Y { get => this.y; set => this.y = value; }

        public float Z { get => this.z; set => this.z = value; }

        public float Heading { get => this.heading; set => this.heading = value; }
    }
}
