/*
 * An immutable double-precision vector with the few operations that anchor placement needs, plus
 * the record an anchor move returns. That record holds success and message, the part's name, and
 * the new anchor origin in part and in scene coordinates.
 */
using System;

namespace AnchorTool.Logic
{
    public struct Vec3
    {
        public readonly double X, Y, Z;

        public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator -(Vec3 a) { return new Vec3(-a.X, -a.Y, -a.Z); }
        /// <summary>
        /// The scale factor goes on the right only, so v * 1000 compiles and 1000 * v does not.
        /// </summary>
        public static Vec3 operator *(Vec3 a, double s) { return new Vec3(a.X * s, a.Y * s, a.Z * s); }

        public static double Dot(Vec3 a, Vec3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        /// <summary>
        /// Right-handed: Cross((1,0,0), (0,1,0)) gives (0,0,1).
        /// </summary>
        public static Vec3 Cross(Vec3 a, Vec3 b) { return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }

        /// <summary>
        /// A zero vector stays zero.
        /// </summary>
        public Vec3 Normalized()
        {
            double len = Math.Sqrt(Dot(this, this));
            // Without the check, a zero vector would give 1.0 / 0 = infinity, and 0 × infinity =
            // NaN in every component.
            return len > 0 ? this * (1.0 / len) : this;
        }

        public override string ToString() { return string.Format("({0:F6}, {1:F6}, {2:F6})", X, Y, Z); }
    }

    public class AnchorMoveResult
    {
        public bool Success;
        public string Message;
        public string PartName;
        /// <summary>
        /// Millimetres, as the tests read them, while the scene's matrices hold metres.
        /// </summary>
        public Vec3 NewAnchorLocalMm, NewAnchorGlobalMm;
    }
}
