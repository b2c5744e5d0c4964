/*
 * Exposes a COM-creatable object whose drag-drop methods each call LogicLoader.Get and forward the
 * hook object to the matching ILogic method. Get checks the logic file on every call, so a rebuilt
 * logic assembly is picked up on the next drop unless ANCHORTOOL_HOTRELOAD is 0. Fail logs and
 * shows any exception so it never reaches the COM caller.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace AnchorTool.Host
{
    /// <summary>
    /// COM clients create this class through this fixed GUID and ProgId, so changing either breaks
    /// existing registrations.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("D7E4A1C2-8B3F-4F21-9A63-5E1C2D8B7401")]
    [ProgId("AnchorTool.Placement")]
    public class Placement
    {
        public string Ping() { return "AnchorTool.Host ready"; }

        /// <summary>
        /// Lets the catch below also receive corrupted-state exceptions such as access violations,
        /// which the .NET Framework otherwise never delivers to catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void OnDragDropPartCenterOnFace(object pDragDropHook)
        {
            try { LogicLoader.Get().OnDragDropPartCenterOnFace(pDragDropHook); }
            catch (Exception ex) { Fail("OnDragDropPartCenterOnFace", ex); }
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void OnDragDropPartCenter(object pDragDropHook)
        {
            try { LogicLoader.Get().OnDragDropPartCenter(pDragDropHook); }
            catch (Exception ex) { Fail("OnDragDropPartCenter", ex); }
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void OnDragDropFaceCenter(object pDragDropHook)
        {
            try { LogicLoader.Get().OnDragDropFaceCenter(pDragDropHook); }
            catch (Exception ex) { Fail("OnDragDropFaceCenter", ex); }
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void OnDragDropPartCornerTriball(object pDragDropHook)
        {
            try { LogicLoader.Get().OnDragDropPartCornerTriball(pDragDropHook); }
            catch (Exception ex) { Fail("OnDragDropPartCornerTriball", ex); }
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void OnDragDropPartCorner(object pDragDropHook)
        {
            try { LogicLoader.Get().OnDragDropPartCorner(pDragDropHook); }
            catch (Exception ex) { Fail("OnDragDropPartCorner", ex); }
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void OnDragDropAnchorTool(object pDragDropHook)
        {
            try { LogicLoader.Get().OnDragDropAnchorTool(pDragDropHook); }
            catch (Exception ex) { Fail("OnDragDropAnchorTool", ex); }
        }

        // Logs and shows the error — never let an exception unwind into the calling application.
        internal static void Fail(string where, Exception ex)
        {
            // The empty catch keeps a failed log write from stopping the message box.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "AnchorTool.log"),
                    DateTime.Now.ToString("HH:mm:ss") + " [ERR] " + where + ": " + ex + Environment.NewLine, new UTF8Encoding(true)); } catch { }
            // GetBaseException surfaces the innermost cause, for example the logic constructor's
            // own error rather than the TargetInvocationException that Activator.CreateInstance
            // wraps it in.
            MessageBox.Show(where + " Error:\n" + ex.GetBaseException().Message, "Anchor Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
