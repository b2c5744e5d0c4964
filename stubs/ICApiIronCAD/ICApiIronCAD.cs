// Stand-in for IronCAD's API assembly (interop.ICApiIronCAD), which is not to be had here: only the members
// that AnchorTool calls, named as it calls them. Scene.cs is a small in-memory scene behind them.
namespace interop.ICApiIronCAD
{
    /// <summary>
    /// Declares only interfaces and enums, with no bodies of their own; whatever a call returns
    /// here comes from whichever class implements the interface, such as the in-memory scene
    /// classes, so this code proves nothing about how IronCAD answers the same calls.
    /// </summary>
    public enum eZSelectionType { }
    public enum eZEntityType { eZEntityNone, eZEntityFace }
    public enum eZSurfaceType { eZSurfacePlane }

    public interface IZBaseApp
    {
        object ActiveDoc { get; }
        object Frame { get; }
    }

    public interface IZFrame
    {
        int HWND { get; }
    }

    public interface IZMathUtility
    {
        ZMathPoint CreateMathPoint(double[] xyz);
        ZMathMatrix CreateMathMatrix(double[] rowMajor16);
    }

    public interface IZSceneDoc
    {
        IZSelectionMgr SelectionMgr { get; }
        void StartUndoTransaction();
        void EndUndoTransaction();
        void UpdateGraphics(int option);
        void Redraw();
        bool IsTriballActive();
        void ActivateTriball(bool on, ZArray elements);
    }

    public interface IZSelectionMgr
    {
        eZSelectionType SelectionFilterType { get; set; }
        bool SelectionsAvailable();
        object GetSelectedElements();
        ZArray GetSelectedElementsZArray();
        void RemoveAllFromSelection();
        void AddElementToSelection(IZElement element, bool option);
    }

    public interface IZElement
    {
        string Name { get; }
        IZBaseApp Application { get; }
        object OwningDoc { get; }
        object GetOwnerPart();
    }

    public interface IZPart
    {
        ZBody GetBody(bool option);
        object GetBoundingBox(bool option);
    }

    public interface IZSceneElement
    {
        ZMathMatrix GetAnchorTransform();
        void SetAnchorTransform(ZMathMatrix anchor);
        ZMathMatrix GetPositionTransform();
        void SetPositionTransform(ZMathMatrix position);
        ZMathMatrix GetTransformToParent();
        void SetTransformToParent(ZMathMatrix toParent);
        ZMathMatrix GetTransformToGlobal();
    }

    /// <summary>
    /// Rows 0, 1, 2 hold the X, Y, Z axes and row 3 the origin, in metres; points are row vectors.
    /// </summary>
    public interface IZMathMatrix
    {
        double GetValue(int row, int col);
        ZMathMatrix Copy();
        bool IsEqual(ZMathMatrix other, double tolerance);
    }

    public interface ZMathMatrix : IZMathMatrix { }

    public interface ZMathPoint
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }

    public interface ZMathVector
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }

    public interface IZBody
    {
        object GetVertexIds();
        object GetFaceIds();
        object GetTightBoundingBox();
        object GetBoundingBox();
        void FindClosestToPoint(ZMathPoint point, ref double distance, ref ZMathPoint closest, ref eZEntityType type, ref int id, ref ZMathVector curvatureUV);
    }

    public interface ZBody : IZBody { }

    public interface IZBodyVertex
    {
        object GetPosition(int vertexId);
    }

    public interface IZBodyFace
    {
        eZSurfaceType get_SurfaceType(int faceId);
        void GetPlaneData(int faceId, out bool orientNormal, out ZMathPoint point, out ZMathVector normal);
        object GetFaceBoundingBox(int faceId);
        void GetFaceMidInfo(int faceId, out ZMathPoint point, out ZMathVector normal);
    }

    public interface IZArray
    {
        void AddElement(object element);
    }

    public interface ZArray : IZArray { }
}
