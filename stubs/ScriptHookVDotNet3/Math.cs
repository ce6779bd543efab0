// Stand-in of the game host's script API (GTA.Math), written from this tree's callers; not the real library.
// Plain vector math: the tree uses Vector3 and Vector2 as value types with real arithmetic.
using System;

namespace GTA.Math
{
    /// <summary>A 3D vector (world coordinates or directions).</summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        private static readonly Random Rng = new Random();

        /// <summary>X component.</summary>
        public float X;
        /// <summary>Y component.</summary>
        public float Y;
        /// <summary>Z component.</summary>
        public float Z;

        /// <summary>Creates a vector from its components.</summary>
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>The zero vector.</summary>
        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        /// <summary>World up (+Z).</summary>
        public static Vector3 WorldUp => new Vector3(0f, 0f, 1f);
        /// <summary>World north (+Y).</summary>
        public static Vector3 WorldNorth => new Vector3(0f, 1f, 0f);
        /// <summary>World south (-Y).</summary>
        public static Vector3 WorldSouth => new Vector3(0f, -1f, 0f);
        /// <summary>Entity-relative right (+X).</summary>
        public static Vector3 RelativeRight => new Vector3(1f, 0f, 0f);
        /// <summary>Entity-relative front (+Y).</summary>
        public static Vector3 RelativeFront => new Vector3(0f, 1f, 0f);
        /// <summary>Entity-relative back (-Y).</summary>
        public static Vector3 RelativeBack => new Vector3(0f, -1f, 0f);
        /// <summary>Length of the vector.</summary>
        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Squared length of the vector.</summary>
        public float LengthSquared() => X * X + Y * Y + Z * Z;

        /// <summary>The vector scaled to length 1 (zero stays zero).</summary>
        public Vector3 Normalized
        {
            get
            {
                Vector3 v = this;
                v.Normalize();
                return v;
            }
        }

        /// <summary>Scales this vector to length 1 (zero stays zero).</summary>
        public void Normalize()
        {
            float len = Length();
            if (len == 0f)
            {
                return;
            }
            float inv = 1f / len;
            X *= inv;
            Y *= inv;
            Z *= inv;
        }

        /// <summary>Distance to a position.</summary>
        public float DistanceTo(Vector3 position) => (position - this).Length();

        /// <summary>Squared distance to a position.</summary>
        public float DistanceToSquared(Vector3 position) => (position - this).LengthSquared();

        /// <summary>Squared distance to a position ignoring height.</summary>
        public float DistanceToSquared2D(Vector3 position)
        {
            float dx = position.X - X;
            float dy = position.Y - Y;
            return dx * dx + dy * dy;
        }

        /// <summary>Heading in degrees (0 = north, counter-clockwise) of this direction.</summary>
        public float ToHeading()
        {
            float h = (float)(System.Math.Atan2(X, -Y) * 180.0 / System.Math.PI) + 180f;
            return h >= 360f ? h - 360f : h;
        }

        /// <summary>A random unit vector on the XY plane.</summary>
        public static Vector3 RandomXY()
        {
            double a;
            lock (Rng)
            {
                a = Rng.NextDouble() * 2.0 * System.Math.PI;
            }
            return new Vector3((float)System.Math.Cos(a), (float)System.Math.Sin(a), 0f);
        }

        /// <summary>Distance between two points.</summary>
        public static float Distance(Vector3 a, Vector3 b) => (a - b).Length();

        /// <summary>Dot product.</summary>
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Cross product.</summary>
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>The given vector scaled to length 1.</summary>
        public static Vector3 Normalize(Vector3 v) => v.Normalized;

        /// <summary>Linear interpolation between two vectors.</summary>
        public static Vector3 Lerp(Vector3 start, Vector3 end, float amount) => start + (end - start) * amount;

        /// <summary>Unsigned angle in degrees between two directions.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float d = Dot(from.Normalized, to.Normalized);
            if (d > 1f) d = 1f;
            if (d < -1f) d = -1f;
            return (float)(System.Math.Acos(d) * 180.0 / System.Math.PI);
        }

        /// <summary>Component-wise sum.</summary>
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        /// <summary>Component-wise difference.</summary>
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>Negation.</summary>
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        /// <summary>Scaling.</summary>
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        /// <summary>Scaling.</summary>
        public static Vector3 operator *(float s, Vector3 a) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        /// <summary>Division by a scalar.</summary>
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        /// <summary>Equality of all components.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        /// <summary>Inequality of any component.</summary>
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        /// <inheritdoc />
        public bool Equals(Vector3 other) => this == other;
        /// <inheritdoc />
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        /// <inheritdoc />
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);
        /// <inheritdoc />
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "X:{0:0.###} Y:{1:0.###} Z:{2:0.###}", X, Y, Z);
    }

    /// <summary>A 2D vector.</summary>
    public struct Vector2
    {
        /// <summary>X component.</summary>
        public float X;
        /// <summary>Y component.</summary>
        public float Y;

        /// <summary>Creates a vector from its components.</summary>
        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        /// <summary>Length of the vector.</summary>
        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y);

        /// <inheritdoc />
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "X:{0:0.###} Y:{1:0.###}", X, Y);
    }
}
