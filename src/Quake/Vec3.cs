/*
 * Quake-space vector (X, Y, Z with Z up) and axis-aligned box, the engine-independent math the
 * level code works in.
 */
using System;
using System.Globalization;

namespace QuakeLoader.Quake
{
    public struct Vec3
    {
        public float X, Y, Z;

        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator *(Vec3 a, float s) { return new Vec3(a.X * s, a.Y * s, a.Z * s); }

        public static float Dot(Vec3 a, Vec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static Vec3 Cross(Vec3 a, Vec3 b) { return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }

        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return X.ToString("0.##", c) + " " + Y.ToString("0.##", c) + " " + Z.ToString("0.##", c);
        }
    }

    /// <summary>Axis-aligned box. Intersects and Contains count touching faces as inside.</summary>
    public struct Box
    {
        public Vec3 Min, Max;

        public Box(Vec3 min, Vec3 max) { Min = min; Max = max; }

        public Vec3 Center { get { return (Min + Max) * 0.5f; } }
        public Vec3 Size { get { return Max - Min; } }

        public bool Intersects(Box b)
        {
            return Min.X <= b.Max.X && Max.X >= b.Min.X && Min.Y <= b.Max.Y && Max.Y >= b.Min.Y && Min.Z <= b.Max.Z && Max.Z >= b.Min.Z;
        }

        public bool Contains(Vec3 p)
        {
            return p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
        }

        /// <summary>The box widened by x, y, z on each side.</summary>
        public Box Grow(float x, float y, float z)
        {
            var d = new Vec3(x, y, z);
            return new Box(Min - d, Max + d);
        }

        public Box Moved(Vec3 d) { return new Box(Min + d, Max + d); }
    }
}
