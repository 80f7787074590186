/*
 * Implements the RDMERGECURVES command. It takes preselected or prompted curves and asks for a
 * spline sampling interval only when the reader reports that the selection needs one. It then
 * merges the curves through CurveMergeConnector and draws the joined vertices as one lightweight
 * polyline, all inside a single transaction. The chosen interval is written back to the plugin
 * settings only after the polyline has been committed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CadIO;
using CoreService = CadRoadReferenceCenterline.CoreSettings;
using System;

namespace CadRoadReferenceCenterline.Commands
{
    public sealed class MergeCurvesCommand
    {
        [CommandMethod("RDMERGECURVES", CommandFlags.UsePickSet)]
        public void Run()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is no editor to report to, so the command ends
            // silently.
            if (document == null) return;
            Editor editor = document.Editor;

            ObjectId[] objectIds;
            // The predicate screens a preselection, and the prompt's DXF filter screens a fresh
            // pick, with the same eight entity types. A false result means no usable selection was
            // obtained.
            if (!CommandPreselection.TrySelectMany(document,
                    entity => entity is Line || entity is Polyline || entity is Polyline2d
                        || entity is Polyline3d || entity is Arc || entity is Spline
                        || entity is Circle || entity is Ellipse,
                    () => editor.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\n请选择要合并的直线、开口多段线、圆弧或开口样条曲线: " },
                        new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start,
                            "LINE,LWPOLYLINE,POLYLINE,ARC,SPLINE,CIRCLE,ELLIPSE") })),
                out objectIds))
            {
                editor.WriteMessage("\n未选择可合并的曲线。");
                return;
            }

            try
            {
                CoreService.SettingsStore store = null;
                CoreService.PluginSettings settings = null;
                double rememberedSampleInterval = 0.0;
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    CadCommonCurveMergeReader reader = new CadCommonCurveMergeReader(transaction);
                    // Settings are loaded and the interval is prompted for only when this
                    // inspection asks for sampling. Otherwise the interval stays unused and null
                    // is passed to Read.
                    bool usesSpline = reader.InspectRequiresSpline(objectIds);
                    if (usesSpline)
                    {
                        store = new CoreService.SettingsStore(CoreService.SettingsStore.GetDefaultPath());
                        settings = store.Load();
                        var precision = new PromptDoubleOptions(
                            "\n请输入样条离散精度（0.01 到 5 CAD图纸单位） <"
                            + settings.CurveMergeSampleInterval + ">: ")
                        { AllowNegative = false, AllowZero = false, DefaultValue = settings.CurveMergeSampleInterval,
                          UseDefaultValue = true };
                        PromptDoubleResult prompt = editor.GetDouble(precision);
                        // If the user switched drawings during the prompt or did not answer OK,
                        // the command stops without a message and the transaction is disposed
                        // uncommitted.
                        if (!CommandPreselection.IsCurrent(document)
                            || prompt.Status != PromptStatus.OK)
                        {
                            return;
                        }

                        // The prompt options only exclude zero and negatives, so the 0.01 to 5
                        // range is enforced here. For example, 0.005 is accepted by GetDouble but
                        // rejected by IsValid.
                        if (!CurveMergeSplinePrecision.IsValid(prompt.Value))
                        {
                            editor.WriteMessage(
                                "\n样条离散精度必须为 0.01 到 5 CAD图纸单位；未生成多段线。");
                            return;
                        }

                        rememberedSampleInterval = prompt.Value;
                    }

                    CurveMergeConnectionResult result = CurveMergeConnector.Connect(reader.Read(objectIds, usesSpline
                        ? (double?)rememberedSampleInterval : null));
                    // Returning before Commit discards the transaction, so a failed connection
                    // leaves the drawing unchanged.
                    if (!result.IsSuccess)
                    {
                        editor.WriteMessage("\n" + result.Diagnostic);
                        return;
                    }

                    new CadPolylineWriter(document.Database, transaction).Draw(result.Vertices);
                    transaction.Commit();
                    // The interval is saved only after Commit. A save failure is reported without
                    // undoing the polyline that was already drawn.
                    if (usesSpline)
                    {
                        settings.CurveMergeSampleInterval = rememberedSampleInterval;
                        try { store.Save(settings); }
                        catch (System.Exception preferenceFailure)
                        {
                            editor.WriteMessage("\n多段线已生成，但样条离散精度缓存失败："
                                + preferenceFailure.Message);
                        }
                    }
                    editor.WriteMessage("\n曲线合并完成，已生成一条包含 " + result.Vertices.Count + " 个顶点的轻量多段线。");
                }
            }
            catch (System.Exception exception)
            {
                // Any exception thrown before Commit leaves the transaction uncommitted when the
                // using block disposes it, so nothing is drawn.
                editor.WriteMessage("\n曲线合并失败：" + exception.Message);
            }
        }
    }
}
