/*
 * Runs AnchorEngine.MoveAnchor directly on an in-memory scene, with no host in between. It checks
 * where the anchor lands and how it is turned, that the part itself never moves, and which message
 * a failed move gives in English and Japanese. It also checks Mat4's order of multiplication and
 * its inverse. Parallel runs are turned off for the whole assembly because its tests set
 * process-wide environment variables and share files in the temporary folder.
 */
using System.Globalization;
using System.Threading;
using AnchorTool.Logic;
using interop.ICApiIronCAD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnchorTool.Tests
{
    /// <summary>
    /// MoveAnchor on a 100×50×20 mm box turned 30° about Z and moved to (200, 0, 0) mm.
    /// </summary>
    public class AnchorEngineTests
    {
        private readonly SceneApp _app = new SceneApp();
        private readonly SceneDoc _doc = new SceneDoc();
        private readonly BoxPart _part;
        private readonly ZMathMatrix _placed = SceneMatrix.Placement(30, 0.2, 0, 0);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh scene. In
        /// it the box is placed by _placed: turned 30° about Z and shifted 0.2 m, that is 200 mm,
        /// along X.
        /// </summary>
        public AnchorEngineTests()
        {
            _app.ActiveDoc = _doc;
            _part = new BoxPart("Box", new[] { 0.1, 0.05, 0.02 }, _app, _doc);
            _part.SetTransformToParent(_placed);
        }

        // Scene coordinates (mm) of the part's points (80, 10, 20) on the top face and (100, 20, 10) on the +X face.
        private AnchorMoveResult Move(AnchorPositionMode pos, AnchorOrientationMode orient, bool top)
        {
            // The drop points are the part-local points put through that placement. For example,
            // (80, 10, 20) becomes 80·(cos30, sin30) + 10·(−sin30, cos30) + (200, 0) = (264.282,
            // 48.660), with z 20. The +X face normal (1, 0, 0) becomes (0.866, 0.5, 0).
            var hook = top
                ? new DragDropHook(_app, _part, new[] { 264.2820323, 48.6602540, 20 }, new[] { 0.0, 0, 1 })
                : new DragDropHook(_app, _part, new[] { 276.6025404, 67.3205081, 10 }, new[] { 0.8660254, 0.5, 0 });
            // The hook is resolved into a DropContext as a handler would do it, and MoveAnchor
            // then runs without the host.
            return AnchorEngine.MoveAnchor(DropContext.Resolve(hook, "TEST"), pos, orient);
        }

        private static void Near(double x, double y, double z, Vec3 v)
        {
            // Precision 6 compares both values rounded to six decimals.
            Assert.Equal(x, v.X, 6);
            Assert.Equal(y, v.Y, 6);
            Assert.Equal(z, v.Z, 6);
        }

        private Vec3 Row(ZMathMatrix m, int row) { return new Vec3(m.GetValue(row, 0), m.GetValue(row, 1), m.GetValue(row, 2)); }

        /// <summary>
        /// Expected origins in part millimetres for the top-face drop: the top face's centre (50,
        /// 25, 20) for both face modes, the box's centre (50, 25, 10), the drop point itself, and
        /// the corner (100, 0, 20).
        /// </summary>
        [Theory]
        [InlineData(AnchorPositionMode.PartCenterOnFace, AnchorOrientationMode.KeepCurrent, 50, 25, 20)]
        [InlineData(AnchorPositionMode.PartCenter3D, AnchorOrientationMode.KeepCurrent, 50, 25, 10)]
        [InlineData(AnchorPositionMode.FaceCenter, AnchorOrientationMode.AlignZOutward, 50, 25, 20)]
        [InlineData(AnchorPositionMode.DropPoint, AnchorOrientationMode.KeepCurrent, 80, 10, 20)]
        [InlineData(AnchorPositionMode.PartCorner, AnchorOrientationMode.KeepCurrent, 100, 0, 20)]
        public void PositionModesPutTheAnchorAndLeaveThePart(AnchorPositionMode pos, AnchorOrientationMode orient, double x, double y, double z)
        {
            var res = Move(pos, orient, true);

            Assert.True(res.Success, res.Message);
            Assert.Equal("Box", res.PartName);
            Near(x, y, z, res.NewAnchorLocalMm);
            // The anchor transform holds metres, while the result holds millimetres.
            Near(x / 1000, y / 1000, z / 1000, Row(_part.GetAnchorTransform(), 3));
            // Z stays (0,0,1) in every case. KeepCurrent leaves the starting axes, and
            // AlignZOutward on the top face follows its normal, which is also +Z.
            Near(0, 0, 1, Row(_part.GetAnchorTransform(), 2));
            // The anchor's scene-frame origin, scaled to millimetres, must equal the result's
            // global point.
            Near(0, 0, 0, Row(_part.GetPositionTransform(), 3) * 1000 - res.NewAnchorGlobalMm);
            // Moving the anchor must leave the part's placement as it was.
            Assert.True(_part.GetTransformToParent().IsEqual(_placed, 1e-9));
        }

        [Theory]
        [InlineData(AnchorOrientationMode.KeepCurrent, 0, 1, 0, 0, 0, 1)]
        [InlineData(AnchorOrientationMode.AlignZOutward, 0, 1, 0, 1, 0, 0)]
        [InlineData(AnchorOrientationMode.AlignZInward, 0, 1, 0, -1, 0, 0)]
        [InlineData(AnchorOrientationMode.PartLocalAxes, 1, 0, 0, 0, 0, 1)]
        public void OrientationModesTurnTheAnchor(AnchorOrientationMode orient, double xx, double xy, double xz, double zx, double zy, double zz)
        {
            // The anchor starts turned 90° about Z, so its X is the part's Y.
            _part.SetAnchorTransform(SceneMatrix.Placement(90, 0, 0, 0));

            // The drop normal for the +X face is given in scene coordinates, (0.866, 0.5, 0). An
            // expected Z of (±1, 0, 0) in part axes therefore means the 30° turn has to be taken
            // out of it.
            var res = Move(AnchorPositionMode.FaceCenter, orient, false);

            Assert.True(res.Success, res.Message);
            Near(100, 25, 10, res.NewAnchorLocalMm);
            // Only PartLocalAxes resets X to the part's X. The other modes keep the anchor's X
            // along the part's Y, which is already perpendicular to the ±X normal.
            Near(xx, xy, xz, Row(_part.GetAnchorTransform(), 0));
            Near(zx, zy, zz, Row(_part.GetAnchorTransform(), 2));
            Assert.True(_part.GetTransformToParent().IsEqual(_placed, 1e-9));
        }

        [Fact]
        public void FailuresSayWhatIsMissingInTheUiLanguage()
        {
            // Saved here and restored in finally, so later tests on this thread keep their
            // culture.
            var ui = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                // An empty DropContext gives the no-scene message.
                Assert.Equal("No active 3D Scene (.ics) found.", AnchorEngine.MoveAnchor(new DropContext(), AnchorPositionMode.PartCenter3D, AnchorOrientationMode.KeepCurrent).Message);
                // An open scene, but a hook with neither a hit part nor a selection.
                var noPart = DropContext.Resolve(new DragDropHook(_app, null, null, null), "TEST");
                var res = AnchorEngine.MoveAnchor(noPart, AnchorPositionMode.PartCenter3D, AnchorOrientationMode.KeepCurrent);
                Assert.False(res.Success);
                Assert.Equal("Please drop onto a Part or select a Part first.", res.Message);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                Assert.Equal("パーツの上にドロップするか、先にパーツを選択してください。", AnchorEngine.MoveAnchor(noPart, AnchorPositionMode.PartCenter3D, AnchorOrientationMode.KeepCurrent).Message);
                // None of the failed moves opens an undo transaction.
                Assert.Equal(0, _doc.UndoOpened);
            }
            finally { Thread.CurrentThread.CurrentUICulture = ui; }
        }

        [Fact]
        public void Mat4MulAppliesItsRightFactorFirstAndTryInvertRefusesASingularMatrix()
        {
            Mat4 toParent, anchor, inverse;
            Mat4.TryRead(_placed, out toParent);
            Mat4.TryRead(SceneMatrix.Placement(90, 0.05, 0.025, 0.02), out anchor);
            var p = new Vec3(0.01, 0.02, 0.03);
            // Mul(toParent, anchor) takes anchor-local points straight to parent coordinates:
            // anchor is applied first and toParent second, as the next line checks.
            var anchorInParent = Mat4.Mul(toParent, anchor);

            Near(0, 0, 0, anchorInParent.TransformPoint(p) - toParent.TransformPoint(anchor.TransformPoint(p)));
            Assert.True(anchorInParent.TryInvert(out inverse));
            Near(p.X, p.Y, p.Z, inverse.TransformPoint(anchorInParent.TransformPoint(p)));
            // (1,0,0) and (2,0,0) are parallel, so the axes span no volume and the matrix has no
            // inverse.
            Assert.False(Mat4.FromAxes(p, new Vec3(1, 0, 0), new Vec3(2, 0, 0), new Vec3(0, 0, 1)).TryInvert(out inverse));
        }
    }
}
