/*
 * Gathers what a drop or command handler needs to know about where, and onto what, something was
 * dropped in IronCAD. Resolve reads the hit point, normal, shape and element from a COM hook
 * object through late binding, trying several accessor forms and ignoring each failure. It then
 * fills any missing application and scene document from the running IronCAD instance. Next it
 * reads the document's current selection into PreSelectedParts and uses the first entry as
 * TargetPart when the hook gave none. GetOwnerWindow turns the application's frame handle into an
 * owner for dialogs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using interop.ICApiIronCAD;

namespace AnchorTool.Logic
{
    /// <summary>
    /// Captures and resolves drop/context information from the IronCAD hook (pHook) or
    /// application state.
    /// </summary>
    public class DropContext
    {
        /// <summary>
        /// Filled in place by Resolve. Its Has* flags say which coordinate and part fields hold
        /// real values, because unset doubles stay at zero.
        /// </summary>
        public DropHitInfo Hit = new DropHitInfo();
        public IZBaseApp App;
        public IZSceneDoc SceneDoc;
        public IZPart TargetPart;
        /// <summary>
        /// Holds distinct parts only. A selected face or edge contributes its owning part, so two
        /// elements of one part add that part once.
        /// </summary>
        public List<IZPart> PreSelectedParts = new List<IZPart>();

        /// <summary>
        /// Resolve drop context. If pHook is non-null, first try to fill from the
        /// hook (COM via dynamic). Then fall back to application
        /// selection for PreSelectedParts and any missing app/scene/part.
        /// </summary>
        public static DropContext Resolve(object pHook, string tag)
        {
            var ctx = new DropContext();

            if (pHook != null)
            {
                ctx.Hit.DragDropHook = pHook;
                // Late binding lets one code path accept hooks whose members are indexed methods
                // or plain properties. A missing member throws at run time, and the catches below
                // absorb that.
                dynamic d = pHook;

                // Position: indexed accessor (1, then 0), then plain property
                try
                {
                    // Argument 1 is tried first, then 0, then a plain property read. HasHitPoint
                    // is set only after all three coordinates convert. A failure partway can leave
                    // X or Y from an earlier attempt, which the next attempt overwrites.
                    ctx.Hit.DropX = Convert.ToDouble(d.HitPointX(1));
                    ctx.Hit.DropY = Convert.ToDouble(d.HitPointY(1));
                    ctx.Hit.DropZ = Convert.ToDouble(d.HitPointZ(1));
                    ctx.Hit.HasHitPoint = true;
                }
                catch
                {
                    try
                    {
                        ctx.Hit.DropX = Convert.ToDouble(d.HitPointX(0));
                        ctx.Hit.DropY = Convert.ToDouble(d.HitPointY(0));
                        ctx.Hit.DropZ = Convert.ToDouble(d.HitPointZ(0));
                        ctx.Hit.HasHitPoint = true;
                    }
                    catch
                    {
                        try
                        {
                            ctx.Hit.DropX = Convert.ToDouble(d.HitPointX);
                            ctx.Hit.DropY = Convert.ToDouble(d.HitPointY);
                            ctx.Hit.DropZ = Convert.ToDouble(d.HitPointZ);
                            ctx.Hit.HasHitPoint = true;
                        }
                        catch { }
                    }
                }

                // Normal
                try
                {
                    ctx.Hit.Nx = Convert.ToDouble(d.HitNormalX(1));
                    ctx.Hit.Ny = Convert.ToDouble(d.HitNormalY(1));
                    ctx.Hit.Nz = Convert.ToDouble(d.HitNormalZ(1));
                    // A normal counts only if its squared length exceeds 1e-8. A zero vector
                    // (0,0,0) from the hook leaves HasHitNormal false, while (0,0,1) gives 1 and
                    // passes.
                    ctx.Hit.HasHitNormal = (ctx.Hit.Nx * ctx.Hit.Nx + ctx.Hit.Ny * ctx.Hit.Ny + ctx.Hit.Nz * ctx.Hit.Nz) > 1e-8;
                }
                catch
                {
                    try
                    {
                        ctx.Hit.Nx = Convert.ToDouble(d.HitNormalX(0));
                        ctx.Hit.Ny = Convert.ToDouble(d.HitNormalY(0));
                        ctx.Hit.Nz = Convert.ToDouble(d.HitNormalZ(0));
                        ctx.Hit.HasHitNormal = (ctx.Hit.Nx * ctx.Hit.Nx + ctx.Hit.Ny * ctx.Hit.Ny + ctx.Hit.Nz * ctx.Hit.Nz) > 1e-8;
                    }
                    catch
                    {
                        try
                        {
                            ctx.Hit.Nx = Convert.ToDouble(d.HitNormalX);
                            ctx.Hit.Ny = Convert.ToDouble(d.HitNormalY);
                            ctx.Hit.Nz = Convert.ToDouble(d.HitNormalZ);
                            ctx.Hit.HasHitNormal = (ctx.Hit.Nx * ctx.Hit.Nx + ctx.Hit.Ny * ctx.Hit.Ny + ctx.Hit.Nz * ctx.Hit.Nz) > 1e-8;
                        }
                        catch { }
                    }
                }

                // Part shape from HitTreeShape
                try
                {
                    dynamic hit = d.HitTreeShape;
                    if (hit != null)
                    {
                        // The shape object is kept as returned. Only the element read below
                        // decides the target part.
                        ctx.Hit.HitPartShape = hit.Shape;
                    }
                }
                catch { }

                // Application from the hook's ZIronCADApp
                try
                {
                    // The hook's Application is a wrapper, and its ZIronCADApp member holds the
                    // interface used here. A wrong type gives null through the as cast rather than
                    // throwing.
                    dynamic aApp = d.Application;
                    if (aApp != null)
                        ctx.App = aApp.ZIronCADApp as IZBaseApp;
                }
                catch { }

                // TargetPart, if hook provides a tree shape hit
                try
                {
                    dynamic hit = d.HitTreeShape;
                    if (hit != null)
                    {
                        // AdoptElement fills App and SceneDoc only where they are still empty, so
                        // the element supplies App only if the read above failed.
                        ctx.AdoptElement(hit.IZElement as IZElement);
                    }
                }
                catch { }

                // Fallback Element (if hook didn't deliver a tree shape element)
                if (ctx.TargetPart == null)
                {
                    // HitElement is consulted only when the tree-shape route set no part,
                    // including when that route threw.
                    try
                    {
                        dynamic el = d.HitElement;
                        if (el != null)
                        {
                            ctx.AdoptElement(el.IZElement as IZElement);
                        }
                    }
                    catch { }
                }
            }

            // Fallback/enrichment: application selection state
            if (ctx.App == null)
            {
                try
                {
                    // Looks up a running instance by its registered ProgID. If none is running
                    // this throws and App stays null, so no scene document or selection is read.
                    ctx.App = Marshal.GetActiveObject("IronCAD.Application") as IZBaseApp;
                }
                catch { }
            }
            if (ctx.App != null && ctx.SceneDoc == null)
            {
                try { ctx.SceneDoc = ctx.App.ActiveDoc as IZSceneDoc; } catch { }
            }

            // Set here so it reflects the hook result. It is overwritten below if a preselected
            // part is adopted.
            ctx.Hit.HasHitPart = (ctx.TargetPart != null);

            // Collect preselected parts from app
            if (ctx.SceneDoc != null)
            {
                try
                {
                    IZSelectionMgr sel = ctx.SceneDoc.SelectionMgr;
                    if (sel != null && sel.SelectionsAvailable())
                    {
                        Array arr = sel.GetSelectedElements() as Array;
                        if (arr != null)
                        {
                            foreach (object o in arr)
                            {
                                IZElement el = o as IZElement;
                                if (el == null) continue;
                                // An element that is itself a part is taken as is. Otherwise its
                                // owning part is used, and elements without one are skipped.
                                IZPart part = (el as IZPart) ?? (el.GetOwnerPart() as IZPart);
                                if (part != null && !ctx.PreSelectedParts.Contains(part))
                                    ctx.PreSelectedParts.Add(part);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure stops collection but keeps the parts gathered so far.
                    AnchorLog.Write(tag, "Read Selection error: " + ex.Message);
                }
            }

            // Ensure TargetPart falls back to preselected
            if (ctx.TargetPart == null && ctx.PreSelectedParts.Count > 0)
            {
                // The first part in the array returned by the selection manager becomes the
                // target. Example: selecting a face of part A, then part B, gives A.
                ctx.TargetPart = ctx.PreSelectedParts[0];
                ctx.Hit.HasHitPart = true;
            }

            AnchorLog.Write(tag, string.Format("Resolved: HitPart={0}, HasPt={1} ({2:F2},{3:F2},{4:F2} mm), HasN={5} ({6:F3},{7:F3},{8:F3}), PreSel={9}",
                ctx.Hit.HasHitPart, ctx.Hit.HasHitPoint, ctx.Hit.DropX, ctx.Hit.DropY, ctx.Hit.DropZ,
                ctx.Hit.HasHitNormal, ctx.Hit.Nx, ctx.Hit.Ny, ctx.Hit.Nz, ctx.PreSelectedParts.Count));

            return ctx;
        }

        /// <summary>
        /// Sets TargetPart from an element and fills App and SceneDoc only where they are still
        /// null. A null element changes nothing. A COM error ends the method, keeping whatever was
        /// assigned before it.
        /// </summary>
        private void AdoptElement(IZElement elem)
        {
            if (elem == null) return;
            try
            {
                TargetPart = (elem as IZPart) ?? (elem.GetOwnerPart() as IZPart);
                if (App == null) App = elem.Application;
                if (SceneDoc == null) SceneDoc = elem.OwningDoc as IZSceneDoc;
            }
            catch { }
        }

        /// <summary>
        /// Get Win32 owner window handle for dialog parent.
        /// </summary>
        public System.Windows.Forms.IWin32Window GetOwnerWindow()
        {
            try
            {
                if (App != null && App.Frame != null)
                {
                    // HWND is read through the frame's IZFrame interface. A zero handle, a missing
                    // frame or any exception leads to the null return below.
                    IntPtr hwnd = (IntPtr)((IZFrame)App.Frame).HWND;
                    if (hwnd != IntPtr.Zero)
                        return new NativeWindow32(hwnd);
                }
            }
            catch { }
            return null;
        }

        // Minimal IWin32Window wrapper
        private class NativeWindow32 : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Only stores the handle; it creates no window and releases nothing.
            /// </summary>
            private readonly IntPtr _hwnd;
            public NativeWindow32(IntPtr hwnd) { _hwnd = hwnd; }
            public IntPtr Handle { get { return _hwnd; } }
        }
    }
}
