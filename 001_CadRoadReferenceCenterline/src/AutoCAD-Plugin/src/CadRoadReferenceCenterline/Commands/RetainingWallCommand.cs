/*
 * Runs the RDWALL command, which draws retaining wall cross-sections from a modal parameter dialog
 * and can draw repeatedly while the dialog stays open. For each request, the dialog calls back
 * with its owner control. The callback opens an editor user interaction so a point can be picked.
 * DrawSnapshot then brackets the target height between two table rows, builds the section, draws
 * it as a closed polyline and caches the inputs. Outcomes come back as cancelled, failed,
 * succeeded or warning results, so the dialog keeps its parameters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.Plugin;
using CadRoadReferenceCenterline.RetainingWall;

namespace CadRoadReferenceCenterline.Commands
{
    public sealed class RetainingWallCommand
    {
        [CommandMethod("RDWALL")]
        public void Draw()
        {
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            Editor editor = document.Editor;
            SettingsStore store = new SettingsStore(SettingsStore.GetDefaultPath());
            using (RetainingWallParametersDialog dialog = new RetainingWallParametersDialog(
                store.Load(),
                (owner, request) =>
                {
                    // The interaction scope lets the point prompt run from inside the modal dialog
                    // and ends when DrawSnapshot returns, including on exception.
                    using (StartEditorUserInteraction(editor, owner))
                    {
                        return DrawSnapshot(document, editor, store, request);
                    }
                }))
            {
                Application.ShowModalDialog(dialog);
            }
        }

        private static IDisposable StartEditorUserInteraction(Editor editor, System.Windows.Forms.Control owner)
        {
            // The overload is found by reflection: the first public one-parameter
            // StartUserInteraction that accepts a window handle (given owner.Handle) or the owner
            // control itself, and returns an IDisposable, is used.
            foreach (MethodInfo method in editor.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!string.Equals(method.Name, "StartUserInteraction", StringComparison.Ordinal)) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 1) continue;
                object? argument;
                if (parameters[0].ParameterType == typeof(IntPtr)) argument = owner.Handle;
                else if (parameters[0].ParameterType.IsInstanceOfType(owner)) argument = owner;
                else continue;
                if (method.Invoke(editor, new object[] { argument! }) is IDisposable interaction) return interaction;
            }
            // This runs before DrawSnapshot's try, so the exception propagates out of the dialog
            // callback instead of becoming a Failed result.
            throw new InvalidOperationException("当前 AutoCAD 未提供可用的模态窗口绘图交互适配。窗口和参数仍会保留。");
        }

        private static RetainingWallDrawResult DrawSnapshot(
            Document document,
            Editor editor,
            SettingsStore store,
            RetainingWallDrawRequest request)
        {
            List<RetainingWallStandardRowSettings> sortedRows;
            RetainingWallSection section;
            try
            {
                // Any name other than Balanced, ignoring case, is drawn as Gravity.
                RetainingWallType wallType = ParseType(request.WallTypeName);
                sortedRows = RetainingWallStandardTable.Prepare(
                    request.Rows,
                    wallType == RetainingWallType.Balanced);
                // The rows bracketing the target height supply two anchors; the builder receives
                // both with their heights plus the target height.
                RetainingWallStandardTable.SelectBracket(sortedRows, request.TargetHeight, out var low, out var high);
                IDictionary<string, double> lowDimensions = AtlasDimensions(low, wallType);
                IDictionary<string, double> highDimensions = AtlasDimensions(high, wallType);
                section = new RetainingWallsSectionBuilder().BuildAtlas(
                    wallType,
                    new RetainingWallAnchor(low.Height, lowDimensions),
                    new RetainingWallAnchor(high.Height, highDimensions),
                    request.TargetHeight);

                // The point is asked for only after the section is built, so bad table data fails
                // before the user is prompted.
                PromptPointResult point = editor.GetPoint("\n请指定断面插入点: ");
                if (point.Status != PromptStatus.OK)
                {
                    editor.WriteMessage("\n已取消选择插入点，可调整参数后继续绘制。");
                    return RetainingWallDrawResult.Cancelled("已取消选择插入点，可调整参数后继续绘制。");
                }

                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord current = (BlockTableRecord)transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
                    // The outline's last point is not added, and Closed joins the final vertex
                    // back to the first. Vertices are offset by the picked UCS X and Y, with Z as
                    // elevation, and the polyline is then moved from UCS to world: a pick at
                    // (10,5) and an outline point (1,2) give (11,7) in UCS.
                    Polyline polyline = new Polyline(section.Outline.Count - 1);
                    for (int index = 0; index < section.Outline.Count - 1; index++)
                    {
                        polyline.AddVertexAt(index, new Autodesk.AutoCAD.Geometry.Point2d(
                            point.Value.X + section.Outline[index].X,
                            point.Value.Y + section.Outline[index].Y), 0.0, 0.0, 0.0);
                    }
                    polyline.Closed = true;
                    polyline.Elevation = point.Value.Z;
                    polyline.TransformBy(editor.CurrentUserCoordinateSystem);
                    polyline.LayerId = document.Database.Clayer;
                    current.AppendEntity(polyline);
                    transaction.AddNewlyCreatedDBObject(polyline, true);
                    transaction.Commit();
                }
            }
            catch (System.Exception exception)
            {
                // Failures before commit return a Failed result; the uncommitted transaction is
                // aborted on disposal and nothing is cached.
                editor.WriteMessage("\n挡土墙断面生成失败：" + exception.Message);
                return RetainingWallDrawResult.Failed(
                    "绘制失败：" + exception.Message + "。窗口和当前参数已保留，可修正后重试。");
            }

            // Caching runs only after a successful commit and outside the try, so a cache failure
            // becomes a warning while the drawn section stays.
            RetainingWallCacheSaveResult cacheResult = RetainingWallPostCommitCache.TrySave(
                () => store.Load(),
                store.Save,
                request.WallTypeName,
                request.TargetHeight,
                sortedRows);
            if (!cacheResult.IsSuccess)
            {
                string warning = "断面已绘制，但参数缓存保存失败：" + cacheResult.ErrorMessage + "。可继续绘制。";
                editor.WriteMessage("\n" + warning);
                return RetainingWallDrawResult.SucceededWithWarning(warning);
            }
            editor.WriteMessage("\n挡土墙断面已绘制。" + section.SafetyDisclaimer);
            return RetainingWallDrawResult.Succeeded("挡土墙断面已绘制，可继续调整参数并再次绘制。");
        }

        /// <summary>
        /// Builds the named dimensions the section builder reads from one row: seven entries for
        /// every type, ten for Balanced, which adds the bench and lower back slope values.
        /// </summary>
        internal static IDictionary<string, double> AtlasDimensions(
            RetainingWallStandardRowSettings row,
            RetainingWallType wallType)
        {
            Dictionary<string, double> dimensions = new Dictionary<string, double>
            {
                { "TopWidth", row.TopWidth },
                { "UpperBackSlope", row.UpperBackSlope },
                { "BaseSlope", row.GetBaseSlope() },
                { "ToeHeight", row.ToeHeight },
                { "ToeWidth", row.ToeWidth },
                { "ToeSlope", row.ToeSlope },
                { "FaceSlope", row.FaceSlope }
            };
            if (wallType == RetainingWallType.Balanced)
            {
                dimensions.Add("BenchWidth", row.BenchWidth);
                dimensions.Add("BenchElevation", row.GetBenchElevation());
                dimensions.Add("LowerBackSlope", row.LowerBackSlope);
            }
            return dimensions;
        }

        private static RetainingWallType ParseType(string value)
        {
            return string.Equals(value, RetainingWallType.Balanced.ToString(), StringComparison.OrdinalIgnoreCase)
                ? RetainingWallType.Balanced
                : RetainingWallType.Gravity;
        }
    }
}
