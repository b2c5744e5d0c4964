// Stand-in for IronCAD, the host program, which is not to be had here. It does IronCAD's part and no more:
// builds a scene from its arguments, creates the class whose ProgId is AnchorTool.Placement from the real
// AnchorTool.Host.dll (there is no COM), calls the named methods by name with a drag-drop hook, and prints
// what became of the part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using interop.ICApiIronCAD;

namespace IronCadHost
{
    /// <summary>
    /// Runs a single placement session from the command line. It reads the options into a one-box
    /// scene and treats every other argument as a method name, then wraps the scene in a drag-drop
    /// hook. Next it loads the placement class by ProgId from the DLL in the HostDir directory and
    /// calls the named methods in order on one instance. After each call it prints either the
    /// method's return value or the part's anchor, movement, selection, TriBall and undo counts.
    /// Every call works on the same part and document, so state carries over from one call to the
    /// next.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // These defaults give a 100 × 50 × 20 mm box at the origin. A null drop means the hook
            // hits nothing.
            double[] box = { 100, 50, 20 }, at = { 0, 0, 0 }, drop = null, normal = null;
            double rotz = 0;
            bool select = false, noScene = false;
            var calls = new List<string>();
            // Each option that takes a value uses up the next argument through ++i.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--box": box = Xyz(args[++i]); break;
                    case "--at": at = Xyz(args[++i]); break;
                    // Degrees about Z, which Placement converts to radians.
                    case "--rotz": rotz = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--drop": drop = Xyz(args[++i]); break;
                    case "--normal": normal = Xyz(args[++i]); break;
                    case "--select": select = true; break;
                    case "--no-scene": noScene = true; break;
                    default: calls.Add(args[i]); break;
                }
            }

            var app = new SceneApp();
            SceneDoc doc = null;
            BoxPart part = null;
            // With --no-scene, ActiveDoc, doc and part all stay null, so each call that returns
            // null prints "no scene is open".
            if (!noScene)
            {
                app.ActiveDoc = doc = new SceneDoc();
                // Command-line lengths are in millimetres and the scene works in metres, so --box
                // 100,50,20 becomes 0.1 × 0.05 × 0.02.
                part = new BoxPart("Box", box.Select(v => v / 1000).ToArray(), app, doc);
                // For example, --at 10,20,0 --rotz 90 puts the origin at (0.01, 0.02, 0) with the
                // X axis along scene Y.
                part.SetTransformToParent(SceneMatrix.Placement(rotz, at[0] / 1000, at[1] / 1000, at[2] / 1000));
                // This adds to the list directly, so the part counts as selected before any call.
                if (select) doc.Selection.Elements.Add(part);
            }
            // The hook hits the part only when --drop is given. Without a drop, its hit-point
            // readers throw.
            var hook = new DragDropHook(app, drop == null ? null : part, drop, normal);

            // First throws if the assembly carries no HostDir metadata.
            var hostDir = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDir").Value;
            var type = Assembly.LoadFrom(Path.Combine(hostDir, "AnchorTool.Host.dll")).GetExportedTypes()
                .First(t => t.GetCustomAttributes<ProgIdAttribute>().Any(p => p.Value == "AnchorTool.Placement"));
            var placement = Activator.CreateInstance(type);
            // This is captured once, so "part moved" compares with the starting placement and not
            // with the previous call.
            var placed = part == null ? null : part.GetTransformToParent();

            foreach (var call in calls)
            {
                var method = type.GetMethod(call);
                if (method == null)
                {
                    Console.Error.WriteLine("AnchorTool.Placement has no method " + call);
                    return 2;
                }
                Console.WriteLine(call);
                // A method with no parameters is called with none. Otherwise the hook is passed as
                // the only argument.
                var answer = method.Invoke(placement, method.GetParameters().Length == 0 ? null : new object[] { hook });
                if (answer != null) Console.WriteLine("  " + answer);
                else if (doc == null) Console.WriteLine("  no scene is open");
                else
                {
                    Console.WriteLine("  anchor in part:  " + Frame(part.GetAnchorTransform()));
                    Console.WriteLine("  anchor in scene: " + Frame(part.GetPositionTransform()));
                    // The tolerance is 1e-9 in metres.
                    Console.WriteLine("  part moved: " + (part.GetTransformToParent().IsEqual(placed, 1e-9) ? "no" : "yes"));
                    Console.WriteLine("  selected: " + string.Join(", ", doc.Selection.Elements.Select(e => e.Name)));
                    Console.WriteLine("  TriBall: " + (doc.IsTriballActive() ? "on" : "off"));
                    Console.WriteLine("  undo transactions: {0} opened, {1} closed; graphics updates: {2}", doc.UndoOpened, doc.UndoClosed, doc.GraphicsUpdates);
                }
            }
            return 0;
        }

        /// <summary>
        /// Uses the invariant culture, so decimals take a dot, as in 1.5,0,-2.
        /// </summary>
        private static double[] Xyz(string text) { return text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray(); }

        /// <summary>
        /// Scales one matrix row. Frame uses 1000 to turn the origin row from metres into
        /// millimetres and leaves the axis rows unscaled.
        /// </summary>
        private static string Row(ZMathMatrix m, int row, double scale)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3}, {2:F3})", m.GetValue(row, 0) * scale, m.GetValue(row, 1) * scale, m.GetValue(row, 2) * scale);
        }

        private static string Frame(ZMathMatrix m)
        {
            // An origin row of (0.1, 0, 0) prints as "origin (100.000, 0.000, 0.000) mm".
            return "origin " + Row(m, 3, 1000) + " mm, X " + Row(m, 0, 1) + ", Y " + Row(m, 1, 1) + ", Z " + Row(m, 2, 1);
        }
    }
}
