/*
 * Removes vertices from one lightweight polyline, either the vertex nearest a picked point or,
 * with keyword A, a batch of redundant vertices. The command reads vertex data from the entity and
 * passes it to a plan object that decides what may go. Only then does it edit the polyline inside
 * a transaction. Two switch helpers turn plan rejections into messages, and an exception during
 * the edit is reported while the uncommitted transaction is discarded on dispose.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Domain;
namespace CadRoadReferenceCenterline.Commands
{
    public sealed class PolylineEditCommand
    {
        /// <summary>
        /// UsePickSet lets the command see the pickfirst selection made before it started.
        /// </summary>
        [CommandMethod("RDDELETEVERTEX", CommandFlags.UsePickSet)]
        public void DeleteNearestVertex()
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is nothing to edit, so the command quietly ends.
            if (document == null)
            {
                return;
            }

            var editor = document.Editor;
            var selectionOptions = new PromptEntityOptions("\n请选择要删除节点的轻量多段线: ");
            selectionOptions.SetRejectMessage("\n只能选择轻量多段线。");
            // exactMatch rejects classes derived from Polyline, in step with the exact-type
            // predicate passed below.
            selectionOptions.AddAllowedClass(typeof(Polyline), exactMatch: true);
            ObjectId polylineId;
            if (!CommandPreselection.TrySelectSingle(
                document,
                entity => entity.GetType() == typeof(Polyline),
                () => editor.GetEntity(selectionOptions),
                out polylineId))
            {
                return;
            }

            var pointOptions = new PromptPointOptions(
                "\n请在要删除的节点附近点取，或 [自动(A)]: ");
            // Off because the prompt text already shows the [自动(A)] keyword.
            pointOptions.AppendKeywordsToMessage = false;
            pointOptions.Keywords.Add("A");
            PromptPointResult pointResult = editor.GetPoint(pointOptions);
            // Auto mode applies only when the user types A, in any case; a picked point leaves it
            // false.
            bool autoCleanup = pointResult.Status == PromptStatus.Keyword &&
                string.Equals(pointResult.StringResult, "A", StringComparison.OrdinalIgnoreCase);
            // Cancel, empty input or another keyword ends the command before any transaction is
            // opened.
            if (!CommandPreselection.IsCurrent(document) ||
                (pointResult.Status != PromptStatus.OK && !autoCleanup))
            {
                return;
            }

            try
            {
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The polyline is opened for write before planning, so a locked layer throws
                    // here and lands in the catch.
                    var polyline = (Polyline)transaction.GetObject(polylineId, OpenMode.ForWrite);
                    if (autoCleanup)
                    {
                        // Position, bulge and both widths are collected for each vertex so the
                        // plan can judge arcs and width changes.
                        var vertices = new List<AutoCleanupVertexData>();
                        for (int index = 0; index < polyline.NumberOfVertices; index++)
                        {
                            Point2d point = polyline.GetPoint2dAt(index);
                            vertices.Add(new AutoCleanupVertexData(
                                new Point2D(point.X, point.Y),
                                polyline.GetBulgeAt(index),
                                polyline.GetStartWidthAt(index),
                                polyline.GetEndWidthAt(index)));
                        }

                        PolylineAutoCleanupPlan cleanupPlan = PolylineAutoCleanupPlan.Create(
                            vertices,
                            polyline.Closed);
                        if (!cleanupPlan.CanClean)
                        {
                            editor.WriteMessage(DescribeAutoCleanupRejection(cleanupPlan.Decision));
                            return;
                        }

                        // Each RemoveVertexAt shifts later vertices down by one, and the indices
                        // are applied exactly as listed. They therefore match the original
                        // vertices only from highest to lowest: 5 then 2 removes original 5 and 2,
                        // while 2 then 5 would remove original 6.
                        foreach (int vertexIndex in cleanupPlan.RemovalIndices)
                        {
                            polyline.RemoveVertexAt(vertexIndex);
                        }

                        // Commit happens only after every removal; the early return above leaves
                        // the transaction uncommitted, so nothing changes.
                        transaction.Commit();
                        editor.WriteMessage("\n已自动删除 " + cleanupPlan.RemovalIndices.Count +
                            " 个多余节点。");
                        return;
                    }
                    var vertexPoints = new List<Point2D>();
                    for (int index = 0; index < polyline.NumberOfVertices; index++)
                    {
                        Point2d point = polyline.GetPoint2dAt(index);
                        vertexPoints.Add(new Point2D(point.X, point.Y));
                    }

                    // The pick arrives in UCS. It is moved to world coordinates and then into the
                    // polyline's plane, so its X and Y compare with GetPoint2dAt values.
                    Point3d pickedPoint = pointResult.Value
                        .TransformBy(editor.CurrentUserCoordinateSystem)
                        .TransformBy(Matrix3d.WorldToPlane(polyline.Normal));
                    PolylineVertexDeletionPlan plan = PolylineVertexDeletionPlan.Create(
                        vertexPoints, polyline.Closed, new Point2D(pickedPoint.X, pickedPoint.Y));
                    if (!plan.CanDelete)
                    {
                        editor.WriteMessage(DescribeRejection(plan.Decision));
                        return;
                    }

                    polyline.RemoveVertexAt(plan.VertexIndex);
                    transaction.Commit();
                    // VertexIndex is zero-based, so index 0 is reported as node 1.
                    editor.WriteMessage("\n已删除第 " + (plan.VertexIndex + 1) + " 个节点。");
                }
            }
            catch (System.Exception exception)
            {
                // Disposing the uncommitted transaction discards any partial edit before this
                // message appears.
                editor.WriteMessage("\n无法删除节点：对象可能位于锁定图层、只读或当前状态不允许写入。操作已回滚：" + exception.Message);
            }
        }

        /// <summary>
        /// Any decision other than the two invalid-coordinate cases is reported as too few vertices
        /// to stay valid.
        /// </summary>
        private static string DescribeRejection(PolylineVertexDeletionDecision decision)
        {
            switch (decision)
            {
                case PolylineVertexDeletionDecision.InvalidPickedPoint:
                    return "\n拾取点包含无效坐标，未修改多段线。";
                case PolylineVertexDeletionDecision.InvalidVertex:
                    return "\n多段线包含无效坐标，未修改。";
                default:
                    return "\n删除后不足以保持有效的开放/闭合轻量多段线，未修改。";
            }
        }

        /// <summary>
        /// Duplicates and self-intersection share one message, and the default covers every other
        /// decision, including a plan that found nothing to remove.
        /// </summary>
        private static string DescribeAutoCleanupRejection(
            PolylineAutoCleanupDecision decision)
        {
            switch (decision)
            {
                case PolylineAutoCleanupDecision.InvalidVertexData:
                    return "\n多段线包含无效坐标或宽度，未修改。";
                case PolylineAutoCleanupDecision.UnsupportedArc:
                    return "\n多段线含弧段，严格安全模式不自动删除节点。";
                case PolylineAutoCleanupDecision.NonAdjacentDuplicate:
                case PolylineAutoCleanupDecision.SelfIntersection:
                    return "\n多段线存在非相邻重复点或自交，为避免改变几何已保留原状。";
                case PolylineAutoCleanupDecision.InsufficientVertices:
                    return "\n多段线节点数不足，未修改。";
                default:
                    return "\n未发现可安全自动删除的多余节点；弧段、" +
                        "变宽、折返和不确定节点均已保留。";
            }
        }
    }
}
