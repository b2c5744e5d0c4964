/*
 * Routes each drag-and-drop entry point to one shared routine that resolves the drop context,
 * checks that a scene and a target part exist, and asks AnchorEngine to move the anchor with a
 * fixed position and orientation mode. Failures become message boxes whose text follows the UI
 * language through I18n. Each run is traced to a log file in the temp folder. DropHitInfo holds
 * the hit point, normal and part of a drop.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace AnchorTool.Logic
{
    public class LogicEntry : Host.ILogic
    {
        private const string Tag = "DROP";

        /// <summary>
        /// Each handler only picks a mode pair, and only the corner triball variant passes true to
        /// activate the triball.
        /// </summary>
        public void OnDragDropPartCenterOnFace(object dragDropHook) { RunInstant(dragDropHook, AnchorPositionMode.PartCenterOnFace, AnchorOrientationMode.KeepCurrent, false); }
        public void OnDragDropPartCenter(object dragDropHook) { RunInstant(dragDropHook, AnchorPositionMode.PartCenter3D, AnchorOrientationMode.KeepCurrent, false); }
        public void OnDragDropFaceCenter(object dragDropHook) { RunInstant(dragDropHook, AnchorPositionMode.FaceCenter, AnchorOrientationMode.AlignZOutward, false); }
        public void OnDragDropPartCornerTriball(object dragDropHook) { RunInstant(dragDropHook, AnchorPositionMode.PartCorner, AnchorOrientationMode.KeepCurrent, true); }
        public void OnDragDropPartCorner(object dragDropHook) { RunInstant(dragDropHook, AnchorPositionMode.PartCorner, AnchorOrientationMode.KeepCurrent, false); }
        /// <summary>
        /// Uses the same modes as OnDragDropPartCenterOnFace.
        /// </summary>
        public void OnDragDropAnchorTool(object dragDropHook) { RunInstant(dragDropHook, AnchorPositionMode.PartCenterOnFace, AnchorOrientationMode.KeepCurrent, false); }

        /// <summary>
        /// Stops at the first missing prerequisite, first no open scene and then no target part,
        /// each with its own dialog, before any move is attempted.
        /// </summary>
        private static void RunInstant(object dragDropHook, AnchorPositionMode posMode, AnchorOrientationMode orientMode, bool activateTriball = false)
        {
            try
            {
                AnchorLog.Write(Tag, "===== Instant Mode=" + posMode + " Orient=" + orientMode + " =====");
                var ctx = DropContext.Resolve(dragDropHook, Tag);
                if (ctx.SceneDoc == null)
                {
                    MessageBox.Show(I18n.T("Please open a 3D Scene (.ics) in IronCAD before using Anchor Tool.", "3Dシーン (.ics) を開いてから使用してください。"), "Anchor Tool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (ctx.TargetPart == null)
                {
                    MessageBox.Show(I18n.T("Please drop onto a Part face or select a Part first.", "パーツの面の上にドロップするか、先にパーツを選択してください。"), "Anchor Tool", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                AnchorMoveResult res = AnchorEngine.MoveAnchor(ctx, posMode, orientMode, activateTriball);
                if (!res.Success)
                    MessageBox.Show(res.Message, "Anchor Tool", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Logs the full exception, stack trace included, but shows the user only its
                // message, so no exception escapes to the caller.
                AnchorLog.Write(Tag, "RunInstant error: " + ex);
                MessageBox.Show("Error: " + ex.Message, "Anchor Tool", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    public static class AnchorLog
    {
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "AnchorTool.log");
        private static readonly object Gate = new object();
        /// <summary>
        /// Appends one timestamped line per call, such as "14:03:07.125 [DROP] ...". The lock
        /// serializes writers within the process, and any I/O error is swallowed so logging never
        /// breaks a drop.
        /// </summary>
        public static void Write(string tag, string message)
        {
            try
            {
                lock (Gate)
                    File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + tag + "] " + message + Environment.NewLine, new UTF8Encoding(true));
            }
            catch { }
        }
    }

    public static class I18n
    {
        /// <summary>
        /// Read fresh on every access, so a change of UI culture takes effect at once. For ja-JP
        /// the two-letter name is "ja" and Japanese text is used; en-US or de-DE give English.
        /// </summary>
        public static bool IsJapanese
        {
            get
            {
                try
                {
                    string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                    return lang == "ja";
                }
                catch { return false; }
            }
        }

        public static string T(string en, string ja)
        {
            return IsJapanese ? ja : en;
        }
    }

    public class DropHitInfo
    {
        public double DropX, DropY, DropZ;
        /// <summary>
        /// Only Nz is initialised, so the default normal is (0, 0, 1) until a hit normal is stored.
        /// </summary>
        public double Nx, Ny, Nz = 1.0;
        /// <summary>
        /// Flags for which hit values were actually captured; without them, the zero point and the
        /// default normal look the same as real hit data.
        /// </summary>
        public bool HasHitPoint, HasHitNormal, HasHitPart;
        public object DragDropHook;
        public object HitPartShape;
    }
}
