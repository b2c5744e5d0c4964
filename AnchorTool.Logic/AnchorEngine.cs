/*
 * Moves a part's anchor in a 3D scene to a point and orientation chosen from the part's bounding
 * box, its body vertices or the face under a drop point, without moving the part itself.
 * MoveAnchor reads the part's transforms, maps the drop hit into part-local coordinates, refines
 * face point, normal and center through TryResolveExactFace, picks the anchor position by mode and
 * builds axes in BuildOrientationAxes. It then writes the new anchor inside an undo transaction.
 * The helpers return false, or leave their ref values unchanged, when they fail, so MoveAnchor can
 * fall back to the part center. After the change it compares the part's parent transform with a
 * backup and restores it if the part shifted, then can open the TriBall on the part.
 */
using System;
using interop.ICApiIronCAD;

namespace AnchorTool.Logic
{
    /// <summary>
    /// Where MoveAnchor places the anchor. PartCenterOnFace, FaceCenter and DropPoint need a drop
    /// hit and otherwise become PartCenter3D, which is also what the switch's default branch
    /// computes.
    /// </summary>
    public enum AnchorPositionMode
    {
        PartCenterOnFace = 0,
        PartCenter3D = 1,
        FaceCenter = 2,
        DropPoint = 3,
        PartCorner = 4
    }

    /// <summary>
    /// How BuildOrientationAxes sets the anchor axes. The two Align modes use the drop face normal,
    /// or the old anchor's Z axis when there is no drop hit, so AlignZOutward then keeps the old Z
    /// direction.
    /// </summary>
    public enum AnchorOrientationMode
    {
        KeepCurrent = 0,
        AlignZOutward = 1,
        AlignZInward = 2,
        PartLocalAxes = 3
    }

    public static class AnchorEngine
    {
        /// <summary>
        /// Prefix passed to every AnchorLog.Write call in this class.
        /// </summary>
        private const string Tag = "ANCHOR";

        /// <summary>
        /// Overload that moves the anchor without opening the TriBall afterwards.
        /// </summary>
        public static AnchorMoveResult MoveAnchor(
            DropContext ctx,
            AnchorPositionMode posMode,
            AnchorOrientationMode orientMode)
        {
            return MoveAnchor(ctx, posMode, orientMode, false);
        }

        /// <summary>
        /// Success is set to true only after the anchor change completes; every early exit and
        /// every exception returns with just a Message. Positions are worked out in the part's
        /// local frame and turned into a ZMathMatrix only at the end.
        /// </summary>
        public static AnchorMoveResult MoveAnchor(
            DropContext ctx,
            AnchorPositionMode posMode,
            AnchorOrientationMode orientMode,
            bool activateTriball)
        {
            AnchorMoveResult result = new AnchorMoveResult();
            if (ctx == null || ctx.SceneDoc == null)
            {
                result.Message = I18n.T("No active 3D Scene (.ics) found.", "アクティブな3Dシーン (.ics) が見つかりません。");
                return result;
            }

            IZPart part = ctx.TargetPart;
            if (part == null)
            {
                result.Message = I18n.T("Please drop onto a Part or select a Part first.", "パーツの上にドロップするか、先にパーツを選択してください。");
                return result;
            }

            // The scene element interface carries the transforms, and the app must supply math
            // utilities to build matrices, so a missing one ends the call. A missing IZElement
            // only costs the name and the later selection.
            IZSceneElement sceneElem = part as IZSceneElement;
            IZElement zElem = part as IZElement;
            IZMathUtility mathUtil = ctx.App as IZMathUtility;

            if (sceneElem == null || mathUtil == null)
            {
                result.Message = I18n.T("Target does not support Anchor Transform.", "対象要素はアンカー変換に対応していません。");
                return result;
            }

            result.PartName = zElem != null ? zElem.Name : "Part";

            // Read before anything changes: the parent transform is the reference for detecting
            // whether the part moved, and the global transform maps the drop point into local
            // space and the new anchor back to global.
            ZMathMatrix zOldToParent = sceneElem.GetTransformToParent();
            ZMathMatrix       zOldToGlobal = sceneElem.GetTransformToGlobal();
            ZMathMatrix       zOldAnchor   = sceneElem.GetAnchorTransform();
            ZMathMatrix       zOldPosition = sceneElem.GetPositionTransform();

            if (zOldToParent == null || zOldToGlobal == null)
            {
                result.Message = I18n.T("Failed to read Part transform.", "パーツの変換行列を取得できませんでした。");
                return result;
            }

            // Separate copy so that the later comparisons and the final restore use the values
            // captured before SetAnchorTransform.
            ZMathMatrix zOrigToParentBackup = zOldToParent.Copy();

            Mat4 m44OldToParent, m44OldToGlobal, m44OldAnchor, m44OldPosition;
            Mat4.TryRead(zOldToParent,   out m44OldToParent);
            Mat4.TryRead(zOldToGlobal,   out m44OldToGlobal);
            // An unreadable anchor is treated as identity and an unreadable position transform as
            // the parent transform, so logging and orientation building still get a usable matrix.
            if (!Mat4.TryRead(zOldAnchor,   out m44OldAnchor))   m44OldAnchor   = Mat4.Identity;
            if (!Mat4.TryRead(zOldPosition, out m44OldPosition)) m44OldPosition = m44OldToParent;
            Mat4 m44GlobalToLocal;
            // A singular global transform falls back to identity, which treats the global drop
            // coordinates as already local.
            if (!m44OldToGlobal.TryInvert(out m44GlobalToLocal)) m44GlobalToLocal = Mat4.Identity;

            AnchorLog.Write(Tag, string.Format("Part='{0}' Mode={1} Orient={2}", result.PartName, posMode, orientMode));
            AnchorLog.Write(Tag, "  oldToParent: " + m44OldToParent);
            AnchorLog.Write(Tag, "  oldAnchor  : " + m44OldAnchor);
            AnchorLog.Write(Tag, "  oldPos     : " + m44OldPosition);

            Vec3 vPartCenterLocal;
            // The bounding box center is the fallback for every position mode, so the call cannot
            // go on without it.
            if (!TryGetPartLocalCenter(part, out vPartCenterLocal))
            {
                result.Message = I18n.T("Failed to compute Part bounding box.", "パーツのバウンディングボックスを取得できませんでした。");
                return result;
            }
            AnchorLog.Write(Tag, "  partCenterLocal (m): " + vPartCenterLocal);

            // 1. 解析面情報とドロップポイントの取得
            bool hasDropPt = false;
            // Defaults used when there is no drop hit: all face values equal the part center and
            // the normal is local +Z.
            Vec3 vFacePtLocal       = vPartCenterLocal;
            Vec3 vFaceNormalLocal   = new Vec3(0, 0, 1);
            Vec3 vFaceCenterLocal   = vPartCenterLocal;
            Vec3 vDropPtLocal       = vPartCenterLocal;

            if (ctx.Hit != null && ctx.Hit.HasHitPoint)
            {
                // Hit coordinates are divided by 1000 into the units of the body geometry, which
                // the log above labels as meters; the result fields multiply by 1000 again on the
                // way out.
                Vec3 vDropPtGlobal = new Vec3(ctx.Hit.DropX / 1000.0, ctx.Hit.DropY / 1000.0, ctx.Hit.DropZ / 1000.0);
                vDropPtLocal = m44GlobalToLocal.TransformPoint(vDropPtGlobal);
                vFacePtLocal = vDropPtLocal;
                vFaceCenterLocal = vDropPtLocal;
                hasDropPt = true;

                if (ctx.Hit.HasHitNormal)
                {
                    // A normal is a direction, so it is mapped with TransformVector, without
                    // translation, and renormalized because a scaled transform would change its
                    // length.
                    Vec3 gNorm = new Vec3(ctx.Hit.Nx, ctx.Hit.Ny, ctx.Hit.Nz).Normalized();
                    Vec3 lNorm = m44GlobalToLocal.TransformVector(gNorm);
                    vFaceNormalLocal = lNorm.Normalized();
                }

                // Replaces the raw drop data with values from the body's actual face when one is
                // found; otherwise the drop point doubles as face point and face center.
                TryResolveExactFace(part, mathUtil, vDropPtLocal, ref vFacePtLocal, ref vFaceNormalLocal, ref vFaceCenterLocal);
                AnchorLog.Write(Tag, string.Format("  faceLocal: drop={0}, planePt={1}, faceCenter={2}, normal={3}",
                    vDropPtLocal, vFacePtLocal, vFaceCenterLocal, vFaceNormalLocal));
            }
            else
            {
                // Without a drop point these face-based modes have no face to work with, so they
                // are rewritten to PartCenter3D before the switch below.
                if (posMode == AnchorPositionMode.PartCenterOnFace ||
                    posMode == AnchorPositionMode.FaceCenter ||
                    posMode == AnchorPositionMode.DropPoint)
                {
                    AnchorLog.Write(Tag, "  No drop face hit -> falling back to PartCenter3D.");
                    posMode = AnchorPositionMode.PartCenter3D;
                }
            }

            // 2. アンカー新位置 (ローカル座標系) の算出
            Vec3 vTargetAnchorPosLocal;
            switch (posMode)
            {
                case AnchorPositionMode.PartCenterOnFace:
                {
                    // Projects the part center onto the face plane along the normal. Example:
                    // center (0,0,0.05), face point (0,0,0.1), normal (0,0,1): dot = -0.05, target
                    // = (0,0,0.05) + (0,0,0.05) = (0,0,0.1).
                    double dot = Vec3.Dot(vPartCenterLocal - vFacePtLocal, vFaceNormalLocal);
                    vTargetAnchorPosLocal = vPartCenterLocal - (vFaceNormalLocal * dot);
                    break;
                }
                case AnchorPositionMode.FaceCenter:
                {
                    vTargetAnchorPosLocal = vFaceCenterLocal;
                    break;
                }
                case AnchorPositionMode.DropPoint:
                {
                    vTargetAnchorPosLocal = vDropPtLocal;
                    break;
                }
                case AnchorPositionMode.PartCorner:
                {
                    Vec3 vCornerLocal;
                    // Falls back to the part center when neither vertices nor a bounding box can
                    // be read.
                    if (!TryGetPartCornerLocal(part, hasDropPt, vDropPtLocal, out vCornerLocal))
                        vCornerLocal = vPartCenterLocal;
                    vTargetAnchorPosLocal = vCornerLocal;
                    break;
                }
                default:
                {
                    vTargetAnchorPosLocal = vPartCenterLocal;
                    break;
                }
            }

            // 3. アンカーの向き (姿勢) の算出
            Vec3 axisX, axisY, axisZ;
            // Without a drop hit the old anchor's Z axis stands in for the face normal.
            BuildOrientationAxes(orientMode, m44OldAnchor, hasDropPt ? vFaceNormalLocal : m44OldAnchor.AxisZ, out axisX, out axisY, out axisZ);

            // Combines the new origin and axes into the local anchor frame; the same Mat4 is
            // reused below if the part has to be repositioned.
            Mat4 m44TargetAnchorLocal = Mat4.FromAxes(vTargetAnchorPosLocal, axisX, axisY, axisZ);
            ZMathMatrix zNewLocalAnchor = m44TargetAnchorLocal.ToZMathMatrix(mathUtil);

            AnchorLog.Write(Tag, "  targetAnchorLocal: " + m44TargetAnchorLocal);

            // 4. トランザクション内でのアンカー変更実行
            bool undoStarted = false;
            // All scene changes run inside this try so the finally block ends a started undo
            // transaction, even after the catch returns early.
            try
            {
                try
                {
                    // A failure to start the transaction is ignored and the anchor is still
                    // changed; undoStarted then stays false so no EndUndoTransaction is sent.
                    ctx.SceneDoc.StartUndoTransaction();
                    undoStarted = true;
                }
                catch { }

                sceneElem.SetAnchorTransform(zNewLocalAnchor);

                ZMathMatrix zMatAfterAnchor = sceneElem.GetTransformToParent();
                // Setting the anchor should leave the part in place; a null read or a parent
                // transform that differs from the backup beyond 1e-5 counts as moved.
                bool partMoved = zMatAfterAnchor == null || !zMatAfterAnchor.IsEqual(zOrigToParentBackup, 1e-5);
                AnchorLog.Write(Tag, "  After SetAnchorTransform: partMoved=" + partMoved);

                // もしイベント状況などでパーツが動いた場合のみの予備的なバックアップ処理
                if (partMoved)
                {
                    // First remedy: sets the position transform to the old parent transform times
                    // the new local anchor, the new anchor frame expressed in the parent, then
                    // checks again against the backup.
                    Mat4 m44NewAnchorFinal = Mat4.Mul(m44OldToParent, m44TargetAnchorLocal);
                    ZMathMatrix zNewAnchorInParent = m44NewAnchorFinal.ToZMathMatrix(mathUtil);
                    sceneElem.SetPositionTransform(zNewAnchorInParent);

                    ZMathMatrix zMatAfterPos = sceneElem.GetTransformToParent();
                    bool stillMoved = zMatAfterPos == null || !zMatAfterPos.IsEqual(zOrigToParentBackup, 1e-5);
                    AnchorLog.Write(Tag, "  After SetPositionTransform(toParent*newAnchor): stillMoved=" + stillMoved);

                    if (stillMoved)
                    {
                        // Last resort: writes the backed-up parent transform directly, so the
                        // part's parent transform is put back to its value from before the change.
                        sceneElem.SetTransformToParent(zOrigToParentBackup);
                        AnchorLog.Write(Tag, "  Restored via SetTransformToParent(oldToParentBackup).");
                    }
                }

                // ログ出力
                Mat4 finalToParent, finalAnchor, finalPosition;
                // These reads feed only the log; a failed read is not checked.
                Mat4.TryRead(sceneElem.GetTransformToParent(), out finalToParent);
                Mat4.TryRead(sceneElem.GetAnchorTransform(),   out finalAnchor);
                Mat4.TryRead(sceneElem.GetPositionTransform(), out finalPosition);
                AnchorLog.Write(Tag, "  FINAL ToParent: " + finalToParent);
                AnchorLog.Write(Tag, "  FINAL Anchor  : " + finalAnchor);
                AnchorLog.Write(Tag, "  FINAL Position: " + finalPosition);

                // UI上でパーツを強制選択状態に保つ (パーツ選択モード入り)
                try
                {
                    // Selection errors are swallowed so they can't cancel a completed anchor
                    // change; the selection made here is what ActivateTriballOnElement reads back.
                    IZSelectionMgr sel = ctx.SceneDoc.SelectionMgr;
                    if (sel != null && zElem != null)
                    {
                        sel.RemoveAllFromSelection();
                        // Keeps the part selected in part selection mode.
                        sel.SelectionFilterType = (eZSelectionType)64;
                        sel.AddElementToSelection(zElem, false);
                    }
                }
                catch { }

                // 再描画系
                try { ctx.SceneDoc.UpdateGraphics(0); } catch { }
                // UpdateGraphics and Redraw are wrapped separately so one failing doesn't skip the
                // other, and neither failure affects the result.
                try { ctx.SceneDoc.Redraw();          } catch { }

                // The global position uses the transform read before the change, which matches the
                // part's placement when it stayed put or was restored.
                Vec3 vNewPosGlobal = m44OldToGlobal.TransformPoint(vTargetAnchorPosLocal);
                result.Success            = true;
                result.NewAnchorLocalMm   = vTargetAnchorPosLocal * 1000.0;
                result.NewAnchorGlobalMm  = vNewPosGlobal * 1000.0;
                result.Message            = I18n.T($"Anchor moved on '{result.PartName}'.", $"'{result.PartName}' のアンカーを移動しました。");
            }
            catch (Exception ex)
            {
                // Any exception leaves Success false and returns its message; the finally block
                // still ends the undo transaction.
                AnchorLog.Write(Tag, "MoveAnchor exception: " + ex);
                result.Message = ex.Message;
                return result;
            }
            finally
            {
                // Ends the transaction only if it was started, on success and on exception alike.
                if (undoStarted)
                {
                    try { ctx.SceneDoc.EndUndoTransaction(); }
                    catch { }
                }
            }

            // 5. TriBall の起動
            if (activateTriball && result.Success)
            {
                // Runs after the undo transaction has ended, so opening the TriBall is not part of
                // it.
                ActivateTriballOnElement(ctx.SceneDoc, zElem);
            }

            return result;
        }

        /// <summary>
        /// Opens the TriBall on the current selection, closing one that is already active first.
        /// Failures are only logged, since the anchor has already been moved by then.
        /// </summary>
        private static void ActivateTriballOnElement(IZSceneDoc sceneDoc, IZElement elem)
        {
            if (sceneDoc == null || elem == null) return;
            try
            {
                ZArray selArr = null;
                try
                {
                    IZSelectionMgr selMgr = sceneDoc.SelectionMgr;
                    if (selMgr != null)
                        selArr = selMgr.GetSelectedElementsZArray();
                }
                catch { }

                // Only when the selection array can't be read is a one-element array with the part
                // built instead.
                if (selArr == null)
                {
                    selArr = new ZArrayClass();
                    selArr.AddElement(elem);
                }

                try
                {
                    // An active TriBall is closed first so the activation below is made on the
                    // array just built.
                    if (sceneDoc.IsTriballActive())
                        sceneDoc.ActivateTriball(false, selArr);
                }
                catch { }

                sceneDoc.ActivateTriball(true, selArr);

                try { sceneDoc.UpdateGraphics(0); } catch { }
                try { sceneDoc.Redraw();          } catch { }

                AnchorLog.Write(Tag, "  TriBall activated.");
            }
            catch (Exception ex)
            {
                AnchorLog.Write(Tag, "ActivateTriballOnElement warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds a part corner in local coordinates: a real body vertex, the nearest to the drop
        /// point if there is one, else the first listed; if no vertex position can be read, a
        /// bounding box corner. Returns false only when neither source gives a point.
        /// </summary>
        private static bool TryGetPartCornerLocal(IZPart part, bool hasDropPt, Vec3 localDropPt, out Vec3 cornerLocal)
        {
            cornerLocal = new Vec3(0, 0, 0);
            // 1. Exact corner vertex extraction via boundary solid body vertex enumeration
            try
            {
                ZBody body = part.GetBody(true);
                IZBodyVertex bodyVertex = body as IZBodyVertex;
                if (body != null && bodyVertex != null)
                {
                    System.Array vertexIds = body.GetVertexIds() as System.Array;
                    if (vertexIds != null && vertexIds.Length > 0)
                    {
                        bool found = false;
                        double minDist = double.MaxValue;
                        Vec3 bestVert = new Vec3(0, 0, 0);

                        foreach (object vidObj in vertexIds)
                        {
                            int vid = System.Convert.ToInt32(vidObj);
                            System.Array posArr = bodyVertex.GetPosition(vid) as System.Array;
                            if (posArr != null && posArr.Length >= 3)
                            {
                                Vec3 v = new Vec3(
                                    System.Convert.ToDouble(posArr.GetValue(0)),
                                    System.Convert.ToDouble(posArr.GetValue(1)),
                                    System.Convert.ToDouble(posArr.GetValue(2)));

                                // Without a drop point there is nothing to measure against, so the
                                // first readable vertex is taken.
                                if (!hasDropPt)
                                {
                                    cornerLocal = v;
                                    return true;
                                }

                                Vec3 diff = v - localDropPt;
                                // Squared distances rank the same as distances and avoid a square
                                // root.
                                double d2 = Vec3.Dot(diff, diff);
                                // found makes the first readable vertex win regardless of minDist;
                                // later ones must be strictly closer, so ties keep the earlier
                                // vertex.
                                if (!found || d2 < minDist)
                                {
                                    found = true;
                                    minDist = d2;
                                    bestVert = v;
                                }
                            }
                        }

                        if (found)
                        {
                            cornerLocal = bestVert;
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex) { AnchorLog.Write(Tag, "TryGetPartCornerLocal vertex scan warning: " + ex.Message); }

            // 2. Fallback: Over-estimated bounding box corners
            Vec3 minPt, maxPt;
            // Reached when the body or its vertex interface is missing, no vertex position could
            // be read, or the scan threw.
            if (!TryGetPartLocalBounds(part, out minPt, out maxPt))
                return false;

            if (!hasDropPt)
            {
                // Without a drop point the min corner of the box is used.
                cornerLocal = minPt;
                return true;
            }

            // Each axis takes the nearer box side on its own; ties go to the min side. Example:
            // drop X 0.09 in a box from 0 to 0.1: 0.09 > 0.01, so cx = 0.1.
            double cx = (System.Math.Abs(localDropPt.X - minPt.X) <= System.Math.Abs(localDropPt.X - maxPt.X)) ? minPt.X : maxPt.X;
            double cy = (System.Math.Abs(localDropPt.Y - minPt.Y) <= System.Math.Abs(localDropPt.Y - maxPt.Y)) ? minPt.Y : maxPt.Y;
            double cz = (System.Math.Abs(localDropPt.Z - minPt.Z) <= System.Math.Abs(localDropPt.Z - maxPt.Z)) ? minPt.Z : maxPt.Z;

            cornerLocal = new Vec3(cx, cy, cz);
            return true;
        }

        /// <summary>
        /// Tries the tight body box, then the plain body box, then the part's own box, taking the
        /// first that TryExtractBoxBounds accepts; exceptions from the body reads are swallowed so
        /// the part box is still tried.
        /// </summary>
        private static bool TryGetPartLocalBounds(IZPart part, out Vec3 minPt, out Vec3 maxPt)
        {
            minPt = new Vec3(0, 0, 0);
            maxPt = new Vec3(0, 0, 0);
            try
            {
                ZBody body = part.GetBody(true);
                if (body != null)
                {
                    if (TryExtractBoxBounds(body.GetTightBoundingBox(), out minPt, out maxPt))
                        return true;
                    if (TryExtractBoxBounds(body.GetBoundingBox(), out minPt, out maxPt))
                        return true;
                }
            }
            catch { }
            try
            {
                if (TryExtractBoxBounds(part.GetBoundingBox(true), out minPt, out maxPt))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Midpoint of the first usable box, e.g. min (0,0,0) and max (0.1,0.2,0.04) give
        /// (0.05,0.1,0.02).
        /// </summary>
        private static bool TryGetPartLocalCenter(IZPart part, out Vec3 centerLocal)
        {
            centerLocal = new Vec3(0, 0, 0);
            Vec3 minPt, maxPt;
            if (!TryGetPartLocalBounds(part, out minPt, out maxPt))
                return false;
            centerLocal = (minPt + maxPt) * 0.5;
            return true;
        }

        /// <summary>
        /// Expects at least six numbers ordered minX, minY, minZ, maxX, maxY, maxZ. Rejects a
        /// non-array, a NaN or infinite minX, and a box whose extent is below 1e-12 on all three
        /// axes.
        /// </summary>
        private static bool TryExtractBoxBounds(object rawBb, out Vec3 minPt, out Vec3 maxPt)
        {
            minPt = new Vec3(0, 0, 0);
            maxPt = new Vec3(0, 0, 0);
            System.Array arr = rawBb as System.Array;
            if (arr == null || arr.Length < 6) return false;

            double minX = System.Convert.ToDouble(arr.GetValue(0));
            double minY = System.Convert.ToDouble(arr.GetValue(1));
            double minZ = System.Convert.ToDouble(arr.GetValue(2));
            double maxX = System.Convert.ToDouble(arr.GetValue(3));
            double maxY = System.Convert.ToDouble(arr.GetValue(4));
            double maxZ = System.Convert.ToDouble(arr.GetValue(5));

            if (double.IsNaN(minX) || double.IsInfinity(minX)) return false;
            // A box flat in one or two axes still passes; only a point-sized box is refused.
            if (System.Math.Abs(maxX - minX) < 1e-12 && System.Math.Abs(maxY - minY) < 1e-12 && System.Math.Abs(maxZ - minZ) < 1e-12) return false;

            minPt = new Vec3(minX, minY, minZ);
            maxPt = new Vec3(maxX, maxY, maxZ);
            return true;
        }

        /// <summary>
        /// Midpoint of a box accepted by TryExtractBoxBounds; MoveAnchor uses it through
        /// TryResolveExactFace for the face center.
        /// </summary>
        private static bool TryExtractBoxCenter(object rawBb, out Vec3 center)
        {
            center = new Vec3(0, 0, 0);
            Vec3 minPt, maxPt;
            if (!TryExtractBoxBounds(rawBb, out minPt, out maxPt))
                return false;
            center = (minPt + maxPt) * 0.5;
            return true;
        }

        /// <summary>
        /// Refines face point, normal and center from the body entity closest to the drop point.
        /// Each ref value keeps what the caller passed unless a new one is read; an exception is
        /// logged and stops the refinement with whatever was set so far.
        /// </summary>
        private static void TryResolveExactFace(
            IZPart part,
            IZMathUtility mathUtil,
            Vec3 localDropPt,
            ref Vec3 localFacePt,
            ref Vec3 localFaceNormal,
            ref Vec3 localFaceCenter)
        {
            try
            {
                ZBody body = part.GetBody(true);
                IZBodyFace bodyFace = body as IZBodyFace;
                if (body == null || bodyFace == null) return;

                ZMathPoint mPt = mathUtil.CreateMathPoint(new double[] { localDropPt.X, localDropPt.Y, localDropPt.Z });
                double dist = 0;
                ZMathPoint outPt = null;
                eZEntityType outType = eZEntityType.eZEntityNone;
                int outId = 0;
                ZMathVector outCurvUV = null;

                // Gives the closest point and the kind and id of the entity it lies on; only a
                // face with a positive id is used directly.
                body.FindClosestToPoint(mPt, ref dist, ref outPt, ref outType, ref outId, ref outCurvUV);

                if (outPt != null)
                {
                    localFacePt = new Vec3(outPt.X, outPt.Y, outPt.Z);
                }

                int faceId = -1;
                if (outType == eZEntityType.eZEntityFace && outId > 0)
                {
                    faceId = outId;
                }
                else
                {
                    // When the closest entity is not a face, a planar face is searched for using
                    // the point and normal instead.
                    faceId = FindBestMatchingFaceId(body, bodyFace, localFacePt, localFaceNormal);
                }

                if (faceId <= 0) return;

                eZSurfaceType surfType = bodyFace.get_SurfaceType(faceId);
                if (surfType == eZSurfaceType.eZSurfacePlane)
                {
                    bool orientNormal;
                    ZMathPoint surfPt;
                    ZMathVector surfNorm;
                    // For a plane, the face point becomes the plane's reference point;
                    // PartCenterOnFace only needs some point on the plane to project onto.
                    bodyFace.GetPlaneData(faceId, out orientNormal, out surfPt, out surfNorm);

                    if (surfPt != null)
                        localFacePt = new Vec3(surfPt.X, surfPt.Y, surfPt.Z);

                    if (surfNorm != null)
                    {
                        Vec3 gn = new Vec3(surfNorm.X, surfNorm.Y, surfNorm.Z).Normalized();
                        // The surface normal is flipped to agree with the hit normal, or the
                        // default +Z, so AlignZOutward and AlignZInward keep their meaning.
                        if (Vec3.Dot(gn, localFaceNormal) < 0)
                            gn = -gn;
                        localFaceNormal = gn;
                    }

                    Vec3 fcBox;
                    object rawBox = bodyFace.GetFaceBoundingBox(faceId);
                    if (TryExtractBoxCenter(rawBox, out fcBox))
                    {
                        // The face box center can lie off a slanted plane, so it is projected onto
                        // the plane along the normal. Example: box center (0.05,0.05,0.02), plane
                        // through z = 0.03, normal +Z: offset -0.01, center (0.05,0.05,0.03).
                        double offset = Vec3.Dot(fcBox - localFacePt, localFaceNormal);
                        localFaceCenter = fcBox - (localFaceNormal * offset);
                    }
                }
                else
                {
                    ZMathPoint midPt;
                    ZMathVector midVec;
                    // Curved faces use the face's mid point and the normal there for face point
                    // and face center alike.
                    bodyFace.GetFaceMidInfo(faceId, out midPt, out midVec);

                    if (midPt != null)
                    {
                        localFaceCenter = new Vec3(midPt.X, midPt.Y, midPt.Z);
                        localFacePt = localFaceCenter;
                    }

                    if (midVec != null)
                    {
                        Vec3 gn = new Vec3(midVec.X, midVec.Y, midVec.Z).Normalized();
                        if (Vec3.Dot(gn, localFaceNormal) < 0)
                            gn = -gn;
                        localFaceNormal = gn;
                    }
                }
            }
            catch (Exception ex) { AnchorLog.Write(Tag, "TryResolveExactFace warning: " + ex.Message); }
        }

        /// <summary>
        /// Picks the planar face whose normal is within about 32 degrees of localNormal (|cos| of
        /// at least 0.85) and whose plane lies nearest localPt; returns -1 unless that distance is
        /// below 0.005 in body units.
        /// </summary>
        private static int FindBestMatchingFaceId(ZBody body, IZBodyFace bodyFace, Vec3 localPt, Vec3 localNormal)
        {
            int bestId = -1;
            double bestScore = double.MaxValue;

            try
            {
                System.Array faceIds = body.GetFaceIds() as System.Array;
                if (faceIds == null) return -1;

                foreach (object fidObj in faceIds)
                {
                    int fid = System.Convert.ToInt32(fidObj);
                    if (bodyFace.get_SurfaceType(fid) != eZSurfaceType.eZSurfacePlane) continue;

                    bool fOrient;
                    ZMathPoint fPt;
                    ZMathVector fNorm;
                    bodyFace.GetPlaneData(fid, out fOrient, out fPt, out fNorm);

                    if (fPt == null || fNorm == null) continue;

                    Vec3 gn = new Vec3(fNorm.X, fNorm.Y, fNorm.Z).Normalized();
                    // The absolute value lets normals pointing either way along the same line
                    // qualify.
                    double align = System.Math.Abs(Vec3.Dot(gn, localNormal));
                    if (align < 0.85) continue;

                    Vec3 fcPt = new Vec3(fPt.X, fPt.Y, fPt.Z);
                    double planeDist = System.Math.Abs(Vec3.Dot(localPt - fcPt, gn));
                    if (planeDist < bestScore)
                    {
                        bestScore = planeDist;
                        bestId = fid;
                    }
                }
            }
            catch { }

            // An exception mid-scan still returns the best face found before it, under the same
            // distance limit.
            return (bestScore < 5e-3) ? bestId : -1;
        }

        /// <summary>
        /// Every branch gives unit axes with y = z × x, so the frame is right-handed.
        /// </summary>
        private static void BuildOrientationAxes(
            AnchorOrientationMode mode,
            Mat4 oldAnchor,
            Vec3 localFaceNormal,
            out Vec3 xAxis,
            out Vec3 yAxis,
            out Vec3 zAxis)
        {
            if (mode == AnchorOrientationMode.PartLocalAxes)
            {
                xAxis = new Vec3(1, 0, 0);
                yAxis = new Vec3(0, 1, 0);
                zAxis = new Vec3(0, 0, 1);
            }
            else if (mode == AnchorOrientationMode.KeepCurrent)
            {
                // Keeps the old Z and rebuilds Y and X from it, so a slightly skewed or scaled old
                // anchor still yields unit perpendicular axes.
                xAxis = oldAnchor.AxisX.Normalized();
                zAxis = oldAnchor.AxisZ.Normalized();
                yAxis = Vec3.Cross(zAxis, xAxis).Normalized();
                xAxis = Vec3.Cross(yAxis, zAxis).Normalized();
            }
            else
            {
                zAxis = (mode == AnchorOrientationMode.AlignZInward) ? (-localFaceNormal).Normalized() : localFaceNormal.Normalized();

                // The old anchor's X is the preferred reference so the new X stays close to it; a
                // reference nearly parallel to Z (|cos| above 0.95) is replaced by global X, then
                // by global Y.
                Vec3 refX = oldAnchor.AxisX.Normalized();
                if (System.Math.Abs(Vec3.Dot(refX, zAxis)) > 0.95)
                {
                    refX = new Vec3(1, 0, 0);
                }
                if (System.Math.Abs(Vec3.Dot(refX, zAxis)) > 0.95)
                {
                    refX = new Vec3(0, 1, 0);
                }

                // Removes the Z component from the reference. Example: Z (0,0,1), refX
                // (0.707,0,0.707): dot 0.707, x = (0.707,0,0) normalized to (1,0,0), then y = z ×
                // x = (0,1,0).
                xAxis = (refX - (zAxis * Vec3.Dot(refX, zAxis))).Normalized();
                yAxis = Vec3.Cross(zAxis, xAxis).Normalized();
            }
        }
    }
}
