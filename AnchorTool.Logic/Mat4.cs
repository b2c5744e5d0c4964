using System;
using System.Linq;
using interop.ICApiIronCAD;

namespace AnchorTool.Logic
{
    /// <summary>
    /// IronCAD's layout: rows 0, 1, 2 hold the X, Y, Z axes and row 3 the origin, in metres. Points are
    /// row vectors.
    /// </summary>
    public sealed class Mat4
    {
        private readonly double[,] _m;
        private Mat4(double[,] m) { _m = m; }

        public static Mat4 Identity { get { return FromAxes(new Vec3(0, 0, 0), new Vec3(1, 0, 0), new Vec3(0, 1, 0), new Vec3(0, 0, 1)); } }
        public Vec3 AxisX { get { return Row(0); } }
        public Vec3 AxisZ { get { return Row(2); } }
        private Vec3 Row(int r) { return new Vec3(_m[r, 0], _m[r, 1], _m[r, 2]); }

        public static Mat4 FromAxes(Vec3 origin, Vec3 x, Vec3 y, Vec3 z)
        {
            return new Mat4(new double[,] { { x.X, x.Y, x.Z, 0 }, { y.X, y.Y, y.Z, 0 }, { z.X, z.Y, z.Z, 0 }, { origin.X, origin.Y, origin.Z, 1 } });
        }

        /// <summary>
        /// False, with m the identity, when there is no matrix or it cannot be read.
        /// </summary>
        public static bool TryRead(ZMathMatrix z, out Mat4 m)
        {
            m = Identity;
            if (z == null) return false;
            try
            {
                var v = new double[4, 4];
                for (int r = 0; r < 4; r++)
                    for (int c = 0; c < 4; c++)
                        v[r, c] = z.GetValue(r, c);
                m = new Mat4(v);
                return true;
            }
            catch { return false; }
        }

        public ZMathMatrix ToZMathMatrix(IZMathUtility mathUtil) { return mathUtil.CreateMathMatrix(_m.Cast<double>().ToArray()); }

        public Vec3 TransformPoint(Vec3 p) { return TransformVector(p) + Row(3); }

        /// <summary>
        /// Leaves out the translation, for directions.
        /// </summary>
        public Vec3 TransformVector(Vec3 v) { return Row(0) * v.X + Row(1) * v.Y + Row(2) * v.Z; }

        /// <summary>
        /// a × b applies b first, then a: Mul(toParent, anchor) is the anchor frame in parent
        /// coordinates. With row vectors that is the product b·a.
        /// </summary>
        public static Mat4 Mul(Mat4 a, Mat4 b)
        {
            var v = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        v[r, c] += b._m[r, k] * a._m[k, c];
            return new Mat4(v);
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting. False, with inverse the identity, when the
        /// matrix is singular.
        /// </summary>
        public bool TryInvert(out Mat4 inverse)
        {
            inverse = Identity;
            var a = (double[,])_m.Clone();
            var inv = Identity._m;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-12) return false;
                for (int c = 0; c < 4; c++)
                {
                    double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t;
                    t = inv[col, c]; inv[col, c] = inv[pivot, c]; inv[pivot, c] = t;
                }
                double p = a[col, col];
                for (int c = 0; c < 4; c++)
                {
                    a[col, c] /= p;
                    inv[col, c] /= p;
                }
                for (int r = 0; r < 4; r++)
                {
                    double f = a[r, col];
                    if (r == col || f == 0) continue;
                    for (int c = 0; c < 4; c++)
                    {
                        a[r, c] -= f * a[col, c];
                        inv[r, c] -= f * inv[col, c];
                    }
                }
            }
            inverse = new Mat4(inv);
            return true;
        }

        public override string ToString() { return "X" + AxisX + " Y" + Row(1) + " Z" + AxisZ + " O" + Row(3); }
    }
}
