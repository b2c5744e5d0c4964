/*
 * Calls each Placement handler by name through reflection, as the host does, on a 100×50×20 mm box
 * at the scene origin, so part and scene coordinates coincide. After a drop the tests check the
 * anchor, the selection, the undo and graphics calls, and the TriBall. They also check how the
 * Logic assembly is loaded: from the directory in ANCHORTOOL_LOGIC_DIR, again when its file time
 * changes, not again when ANCHORTOOL_HOTRELOAD is 0, and not at all for Ping. The last tests cover
 * the owner window and the log a drop appends to.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AnchorTool.Host;
using AnchorTool.Logic;
using interop.ICApiIronCAD;
using Xunit;

namespace AnchorTool.Tests
{
    /// <summary>
    /// The handlers called by name with a hook, as IronCAD calls them, on a 100×50×20 mm box at
    /// the origin. Logic comes from a copy of its build in LogicDir.
    /// </summary>
    public class PlacementTests
    {
        private static readonly string LogicDir = Path.Combine(Path.GetTempPath(), "AnchorToolTests");
        private readonly SceneApp _app = new SceneApp();
        private readonly SceneDoc _doc = new SceneDoc();
        private readonly BoxPart _part;

        /// <summary>
        /// Runs once, before the first test. Overwrite is on, so each run copies the current build
        /// of AnchorTool.Logic.dll.
        /// </summary>
        static PlacementTests()
        {
            Directory.CreateDirectory(LogicDir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnchorTool.Logic.dll"), Path.Combine(LogicDir, "AnchorTool.Logic.dll"), true);
        }

        public PlacementTests()
        {
            // Set again for every test because PingAnswersWithoutLogic points it at a missing
            // directory. Since the variable is process-wide, resetting it here keeps the tests
            // independent of their order.
            Environment.SetEnvironmentVariable("ANCHORTOOL_LOGIC_DIR", LogicDir);
            _app.ActiveDoc = _doc;
            _part = new BoxPart("Box", new[] { 0.1, 0.05, 0.02 }, _app, _doc);
        }

        // A drop on the top face at (80, 10, 20) mm, or one that hits nothing.
        private void Drop(string handler, bool hit = true)
        {
            // Hook points and normals are in scene millimetres. A null part with no point stands
            // for a drop that hits nothing.
            var hook = hit ? new DragDropHook(_app, _part, new[] { 80.0, 10, 20 }, new[] { 0.0, 0, 1 }) : new DragDropHook(_app, null, null, null);
            // Each drop uses a new Placement and passes the hook as its only argument.
            typeof(Placement).InvokeMember(handler, BindingFlags.InvokeMethod, null, new Placement(), new object[] { hook });
        }

        private static void AssertAnchor(BoxPart part, double x, double y, double z)
        {
            // The expected anchor has identity axes and its origin in metres: it is moved, not
            // turned.
            Assert.True(part.GetAnchorTransform().IsEqual(SceneMatrix.Placement(0, x / 1000, y / 1000, z / 1000), 1e-9));
        }

        /// <summary>
        /// Loaded assemblies stay in the AppDomain, so each reload raises this count by one.
        /// </summary>
        private static int LogicLoads() { return AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "AnchorTool.Logic"); }

        /// <summary>
        /// OnDragDropAnchorTool gives the same point as PartCenterOnFace, the top face's centre.
        /// </summary>
        [Theory]
        [InlineData("OnDragDropPartCenterOnFace", 50, 25, 20)]
        [InlineData("OnDragDropAnchorTool", 50, 25, 20)]
        [InlineData("OnDragDropPartCenter", 50, 25, 10)]
        [InlineData("OnDragDropFaceCenter", 50, 25, 20)]
        [InlineData("OnDragDropPartCorner", 100, 0, 20)]
        public void EachHandlerMovesTheAnchorInOneUndoStepAndLeavesThePartSelected(string handler, double x, double y, double z)
        {
            Drop(handler);

            AssertAnchor(_part, x, y, z);
            // The part stays at the origin.
            Assert.True(_part.GetTransformToParent().IsEqual(SceneMatrix.Placement(0, 0, 0, 0), 1e-9));
            Assert.Equal(new IZElement[] { _part }, _doc.Selection.Elements);
            Assert.Equal(1, _doc.UndoOpened);
            Assert.Equal(1, _doc.UndoClosed);
            Assert.True(_doc.GraphicsUpdates > 0);
            Assert.False(_doc.IsTriballActive());
        }

        [Fact]
        public void CornerTriballTurnsTheTriballOnAgainOnThePart()
        {
            // The TriBall is switched on before the drop, with no elements.
            _doc.ActivateTriball(true, new ZArrayClass());

            Drop("OnDragDropPartCornerTriball");

            AssertAnchor(_part, 100, 0, 20);
            // After the drop it is on again, holding just the part.
            Assert.Equal(new object[] { _part }, _doc.Triball.Elements);
        }

        [Fact]
        public void PingAnswersWithoutLogic()
        {
            // This directory does not exist, so Logic cannot load and Ping has to answer without
            // it.
            Environment.SetEnvironmentVariable("ANCHORTOOL_LOGIC_DIR", Path.Combine(LogicDir, "missing"));
            Assert.Equal("AnchorTool.Host ready", typeof(Placement).InvokeMember("Ping", BindingFlags.InvokeMethod, null, new Placement(), null));
        }

        [Fact]
        public void LogicComesFromItsDirAndIsReloadedWhenRebuiltUnlessHotReloadIsOff()
        {
            Drop("OnDragDropPartCenter");
            var loads = LogicLoads();
            var dll = new FileInfo(Path.Combine(LogicDir, "AnchorTool.Logic.dll"));

            // A newer write time counts as a rebuild: the next drop loads Logic again, and its
            // result is still right.
            dll.LastWriteTimeUtc = dll.LastWriteTimeUtc.AddMinutes(1);
            Drop("OnDragDropPartCorner");
            Assert.Equal(loads + 1, LogicLoads());
            AssertAnchor(_part, 100, 0, 20);

            // The variable is cleared in finally so that the other tests reload as usual.
            Environment.SetEnvironmentVariable("ANCHORTOOL_HOTRELOAD", "0");
            try
            {
                // With hot reload off, a newer file is ignored and the copy already loaded does
                // the work.
                dll.LastWriteTimeUtc = dll.LastWriteTimeUtc.AddMinutes(1);
                Drop("OnDragDropPartCenter");
                Assert.Equal(loads + 1, LogicLoads());
                AssertAnchor(_part, 50, 25, 10);
            }
            finally { Environment.SetEnvironmentVariable("ANCHORTOOL_HOTRELOAD", null); }
        }

        [Fact]
        public void WithoutAHitTheFirstSelectedPartTakesItsCentre()
        {
            // A 20 mm cube is selected ahead of the box. With no hit only the first selected part
            // is moved, to its centre (10, 10, 10), and the box's anchor stays at the origin.
            var first = new BoxPart("First", new[] { 0.02, 0.02, 0.02 }, _app, _doc);
            _doc.Selection.Elements.AddRange(new IZElement[] { first, _part });

            Drop("OnDragDropPartCenterOnFace", false);

            AssertAnchor(first, 10, 10, 10);
            AssertAnchor(_part, 0, 0, 0);
        }

        [Fact]
        public void OwnerWindowIsTheMainFrameHandle()
        {
            var ctx = DropContext.Resolve(new DragDropHook(_app, null, null, null), "TEST");
            // There is no owner window without a frame, nor for a frame whose HWND is left unset.
            // A set handle is passed through as it is.
            Assert.Null(ctx.GetOwnerWindow());
            _app.Frame = new SceneFrame();
            Assert.Null(ctx.GetOwnerWindow());
            _app.Frame = new SceneFrame { HWND = 4242 };
            Assert.Equal(new IntPtr(4242), ctx.GetOwnerWindow().Handle);
        }

        [Fact]
        public void EachDropAppendsItsStepsToTheLog()
        {
            var log = new FileInfo(Path.Combine(Path.GetTempPath(), "AnchorTool.log"));
            var before = log.Exists ? log.Length : 0;

            Drop("OnDragDropPartCorner");

            using (var s = log.OpenRead())
            {
                // Only the text this drop appended is read, starting from the old length.
                s.Position = before;
                var added = new StreamReader(s).ReadToEnd();
                // The header names the position and orientation modes the handler used.
                Assert.Contains("[DROP] ===== Instant Mode=PartCorner Orient=KeepCurrent =====", added);
                Assert.Contains("[ANCHOR]   FINAL Anchor  : ", added);
            }
        }
    }
}
