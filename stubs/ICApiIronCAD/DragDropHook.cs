// Stand-in for IronCAD's drag-drop hook, which DropContext reads late-bound: the hit point in mm scene
// coordinates, the hit normal, the shape and element that were hit, and the application.
using System;

namespace interop.ICApiIronCAD
{
    public class DragDropHook
    {
        private readonly double[] _pointMm, _normal;

        /// <summary>
        /// A drop that hits nothing (hit null) has no hit point, normal or element.
        /// </summary>
        public DragDropHook(IZBaseApp app, IZElement hit, double[] pointMm, double[] normal)
        {
            Application = new HookApplication { ZIronCADApp = app };
            if (hit == null) return;
            HitTreeShape = HitElement = new HitShape { Shape = hit, IZElement = hit };
            _pointMm = pointMm;
            _normal = normal;
        }

        public HookApplication Application { get; private set; }
        public HitShape HitTreeShape { get; private set; }
        public HitShape HitElement { get; private set; }

        // The index is not needed: a drop has one hit.
        public double HitPointX(int index) { return Read(_pointMm, 0); }
        public double HitPointY(int index) { return Read(_pointMm, 1); }
        public double HitPointZ(int index) { return Read(_pointMm, 2); }
        public double HitNormalX(int index) { return Read(_normal, 0); }
        public double HitNormalY(int index) { return Read(_normal, 1); }
        public double HitNormalZ(int index) { return Read(_normal, 2); }

        private static double Read(double[] xyz, int axis)
        {
            if (xyz == null) throw new InvalidOperationException("The drop hit nothing.");
            return xyz[axis];
        }

        public class HitShape
        {
            public object Shape;
            public IZElement IZElement;
        }

        public class HookApplication
        {
            public IZBaseApp ZIronCADApp;
        }
    }
}
