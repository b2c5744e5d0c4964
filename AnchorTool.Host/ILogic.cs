/*
 * Declares the six drag-drop handlers that the separately loaded logic assembly implements; each
 * receives the caller's hook object untyped.
 */
namespace AnchorTool.Host
{
    public interface ILogic
    {
        void OnDragDropPartCenterOnFace(object dragDropHook);
        void OnDragDropPartCenter(object dragDropHook);
        void OnDragDropFaceCenter(object dragDropHook);
        void OnDragDropPartCornerTriball(object dragDropHook);
        void OnDragDropPartCorner(object dragDropHook);
        void OnDragDropAnchorTool(object dragDropHook);
    }
}
