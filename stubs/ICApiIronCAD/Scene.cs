// Stand-in for IronCAD's document model, behind the API stand-in: an application, a scene document with
// its selection, undo transactions, TriBall and redraws, and box parts whose transforms and body are
// computed from their size and placement. Lengths are in metres.
using System;
using System.Collections.Generic;
using System.Linq;

namespace interop.ICApiIronCAD
{
    /// <summary>
    /// IronCAD's application object is both IZBaseApp and IZMathUtility.
    /// </summary>
    public class SceneApp : IZBaseApp, IZMathUtility
    {
        public object ActiveDoc { get; set; }
        public object Frame { get; set; }
        public ZMathPoint CreateMathPoint(double[] xyz) { return new SceneVector(xyz[0], xyz[1], xyz[2]); }
        public ZMathMatrix CreateMathMatrix(double[] rowMajor16) { return new SceneMatrix(rowMajor16); }
    }

    public class SceneFrame : IZFrame
    {
        public int HWND { get; set; }
    }

    public class SceneDoc : IZSceneDoc
    {
        public readonly SceneSelection Selection = new SceneSelection();
        public int UndoOpened, UndoClosed, GraphicsUpdates;
        /// <summary>
        /// The elements the TriBall is on; null while it is off.
        /// </summary>
        public ZArrayClass Triball;
        public IZSelectionMgr SelectionMgr { get { return Selection; } }
        public void StartUndoTransaction() { UndoOpened++; }
        public void EndUndoTransaction() { UndoClosed++; }
        public void UpdateGraphics(int option) { GraphicsUpdates++; }
        public void Redraw() { GraphicsUpdates++; }
        public bool IsTriballActive() { return Triball != null; }
        public void ActivateTriball(bool on, ZArray elements) { Triball = on ? (ZArrayClass)elements : null; }
    }

    public class SceneSelection : IZSelectionMgr
    {
        public readonly List<IZElement> Elements = new List<IZElement>();
        public eZSelectionType SelectionFilterType { get; set; }
        public bool SelectionsAvailable() { return Elements.Count > 0; }
        public object GetSelectedElements() { return Elements.ToArray(); }
        public ZArray GetSelectedElementsZArray()
        {
            var arr = new ZArrayClass();
            arr.Elements.AddRange(Elements);
            return arr;
        }
        public void RemoveAllFromSelection() { Elements.Clear(); }
        public void AddElementToSelection(IZElement element, bool option) { if (!Elements.Contains(element)) Elements.Add(element); }
    }

    public class ZArrayClass : ZArray
    {
        public readonly List<object> Elements = new List<object>();
        public void AddElement(object element) { Elements.Add(element); }
    }

    public class SceneVector : ZMathPoint, ZMathVector
    {
        public SceneVector(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }

    public class SceneMatrix : ZMathMatrix
    {
        private readonly double[] _v;
        public SceneMatrix(double[] rowMajor16) { _v = (double[])rowMajor16.Clone(); }

        /// <summary>
        /// Turned rotZDeg degrees about Z, with its origin at (x, y, z).
        /// </summary>
        public static SceneMatrix Placement(double rotZDeg, double x, double y, double z)
        {
            double c = Math.Cos(rotZDeg * Math.PI / 180), s = Math.Sin(rotZDeg * Math.PI / 180);
            return new SceneMatrix(new[] { c, s, 0, 0, -s, c, 0, 0, 0, 0, 1, 0, x, y, z, 1 });
        }

        public double GetValue(int row, int col) { return _v[row * 4 + col]; }
        public ZMathMatrix Copy() { return new SceneMatrix(_v); }
        public bool IsEqual(ZMathMatrix other, double tolerance)
        {
            for (var i = 0; i < 16; i++)
                if (Math.Abs(_v[i] - other.GetValue(i / 4, i % 4)) > tolerance) return false;
            return true;
        }

        /// <summary>
        /// first, then second: their product for row vectors.
        /// </summary>
        internal static SceneMatrix Then(ZMathMatrix first, ZMathMatrix second)
        {
            var r = new double[16];
            for (var i = 0; i < 16; i++)
                for (var k = 0; k < 4; k++) r[i] += first.GetValue(i / 4, k) * second.GetValue(k, i % 4);
            return new SceneMatrix(r);
        }

        /// <summary>
        /// The inverse of a rigid frame: transposed axes, origin −t·Rᵀ.
        /// </summary>
        internal static SceneMatrix InverseRigid(ZMathMatrix m)
        {
            var r = new double[16];
            r[15] = 1;
            for (var i = 0; i < 3; i++)
                for (var k = 0; k < 3; k++)
                {
                    r[i * 4 + k] = m.GetValue(k, i);
                    r[12 + i] -= m.GetValue(3, k) * m.GetValue(i, k);
                }
            return new SceneMatrix(r);
        }
    }

    /// <summary>
    /// A box from (0, 0, 0) to its size in its own coordinates, at the scene root. Its position is its
    /// anchor in parent coordinates: a new anchor leaves the part where it is, a new position moves it.
    /// </summary>
    public class BoxPart : IZPart, IZElement, IZSceneElement
    {
        private readonly BoxBody _body;
        private ZMathMatrix _toParent = SceneMatrix.Placement(0, 0, 0, 0), _anchor = SceneMatrix.Placement(0, 0, 0, 0);

        public BoxPart(string name, double[] size, IZBaseApp app, object doc)
        {
            Name = name;
            Application = app;
            OwningDoc = doc;
            _body = new BoxBody(size);
        }

        public string Name { get; private set; }
        public IZBaseApp Application { get; private set; }
        public object OwningDoc { get; private set; }
        // A part at the scene root belongs to no other part.
        public object GetOwnerPart() { return null; }
        public ZBody GetBody(bool option) { return _body; }
        public object GetBoundingBox(bool option) { return _body.GetBoundingBox(); }

        public ZMathMatrix GetAnchorTransform() { return _anchor; }
        public void SetAnchorTransform(ZMathMatrix anchor) { _anchor = anchor; }
        public ZMathMatrix GetPositionTransform() { return SceneMatrix.Then(_anchor, _toParent); }
        public void SetPositionTransform(ZMathMatrix position) { _toParent = SceneMatrix.Then(SceneMatrix.InverseRigid(_anchor), position); }
        public ZMathMatrix GetTransformToParent() { return _toParent; }
        public void SetTransformToParent(ZMathMatrix toParent) { _toParent = toParent; }
        public ZMathMatrix GetTransformToGlobal() { return _toParent; }
    }

    /// <summary>
    /// Vertex ids 1–8: bits 0, 1, 2 of (id − 1) pick the maximum on X, Y, Z. Face ids 1–6: (id − 1) / 2
    /// is the axis, (id − 1) % 2 the side (0 minimum, 1 maximum). Boxes are [minX, minY, minZ, maxX, maxY, maxZ].
    /// </summary>
    public class BoxBody : ZBody, IZBodyVertex, IZBodyFace
    {
        private readonly double[] _size;
        public BoxBody(double[] size) { _size = size; }

        public object GetVertexIds() { return Enumerable.Range(1, 8).ToArray(); }
        public object GetPosition(int vertexId) { return Enumerable.Range(0, 3).Select(a => ((vertexId - 1) >> a & 1) * _size[a]).ToArray(); }
        public object GetFaceIds() { return Enumerable.Range(1, 6).ToArray(); }
        public object GetBoundingBox() { return new[] { 0, 0, 0, _size[0], _size[1], _size[2] }; }
        public object GetTightBoundingBox() { return GetBoundingBox(); }
        public eZSurfaceType get_SurfaceType(int faceId) { return eZSurfaceType.eZSurfacePlane; }

        public object GetFaceBoundingBox(int faceId)
        {
            var box = (double[])GetBoundingBox();
            int axis = (faceId - 1) / 2, side = (faceId - 1) % 2;
            box[axis] = box[axis + 3] = side * _size[axis];
            return box;
        }

        public void GetPlaneData(int faceId, out bool orientNormal, out ZMathPoint point, out ZMathVector normal)
        {
            orientNormal = true;
            GetFaceMidInfo(faceId, out point, out normal);
        }

        /// <summary>
        /// The face's centre and outward normal.
        /// </summary>
        public void GetFaceMidInfo(int faceId, out ZMathPoint point, out ZMathVector normal)
        {
            var box = (double[])GetFaceBoundingBox(faceId);
            point = new SceneVector((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2);
            var n = new double[3];
            n[(faceId - 1) / 2] = (faceId - 1) % 2 * 2 - 1;
            normal = new SceneVector(n[0], n[1], n[2]);
        }

        /// <summary>
        /// The nearest point on the surface: the point clamped onto each face, the nearest face kept.
        /// </summary>
        public void FindClosestToPoint(ZMathPoint point, ref double distance, ref ZMathPoint closest, ref eZEntityType type, ref int id, ref ZMathVector curvatureUV)
        {
            var p = new[] { point.X, point.Y, point.Z };
            distance = double.MaxValue;
            foreach (int face in (int[])GetFaceIds())
            {
                var box = (double[])GetFaceBoundingBox(face);
                var q = Enumerable.Range(0, 3).Select(a => Math.Min(Math.Max(p[a], box[a]), box[a + 3])).ToArray();
                var d = Math.Sqrt(Enumerable.Range(0, 3).Sum(a => (p[a] - q[a]) * (p[a] - q[a])));
                if (d >= distance) continue;
                distance = d;
                closest = new SceneVector(q[0], q[1], q[2]);
                type = eZEntityType.eZEntityFace;
                id = face;
            }
            curvatureUV = null;
        }
    }
}
