/*
 * Runs the RDCENTERLINE command: it reads a sampling interval, lets the user select two road edge
 * lines and draws a reference centerline between them. The interval defaults to the stored
 * setting. Both selections are sampled inside one transaction by CadCurveSampler, paired into
 * centerline points by ReferenceCenterlineBuilder and written by CadReferenceLineWriter. The
 * interval is saved back only after the transaction commits. Any exception is reported on the
 * command line rather than thrown to AutoCAD.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CadIO;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;

namespace CadRoadReferenceCenterline.Commands
{
    public sealed class ReferenceCenterlineCommand
    {
        [CommandMethod("RDCENTERLINE")]
        public void Run()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            Editor editor = document.Editor;

            try
            {
                SettingsStore store = new SettingsStore(SettingsStore.GetDefaultPath());
                PluginSettings settings = store.Load();

                PromptDoubleOptions intervalOpts = new PromptDoubleOptions("\n请输入中线生成精度（采样间距，越小越精确） <" + settings.CenterlineSampleInterval + ">: ");
                // Zero and negative values are refused, so the sampler always gets a positive
                // interval; pressing Enter accepts the stored value.
                intervalOpts.AllowNegative = false;
                intervalOpts.AllowZero = false;
                intervalOpts.DefaultValue = settings.CenterlineSampleInterval;
                intervalOpts.UseDefaultValue = true;
                PromptDoubleResult intervalResult = editor.GetDouble(intervalOpts);
                if (intervalResult.Status != PromptStatus.OK) return;

                ObjectId[] firstIds = SelectEdge(editor, "\n请选择第一条道路边线（保持该方向）: ");
                // An empty array means the selection was cancelled or failed, so the command stops
                // before any transaction is opened.
                if (firstIds.Length == 0) { editor.WriteMessage("\n未选择第一条基准边线，命令已取消。"); return; }
                ObjectId[] secondIds = SelectEdge(editor, "\n请选择第二条道路边线（将自动与第一条统一方向）: ");
                if (secondIds.Length == 0) { editor.WriteMessage("\n未选择第二条边线，命令已取消。"); return; }

                Transaction transaction = document.Database.TransactionManager.StartTransaction();
                try
                {
                    CadCurveSampler sampler = new CadCurveSampler(transaction);
                    ReferenceCenterlineSamplePair samples = sampler.ReadReferenceCenterlineSamplePair(firstIds, secondIds, intervalResult.Value);

                    ReferenceCenterlineBuilder builder = new ReferenceCenterlineBuilder();
                    IList<CadRoadReferenceCenterline.Domain.Point2D> outputSamples = builder.BuildPairedSamples(samples.FirstSamples, samples.SecondSamples);

                    CadReferenceLineWriter writer = new CadReferenceLineWriter(document.Database, transaction);
                    writer.Draw(outputSamples);
                    transaction.Commit();

                    // The new interval becomes the next run's default only once the drawing has
                    // actually been changed.
                    settings.CenterlineSampleInterval = intervalResult.Value;
                    store.Save(settings);

                    editor.WriteMessage("\n参考中线生成完成，共 " + outputSamples.Count + " 个采样点，图层：参考中线。");
                }
                finally
                {
                    // Disposing a transaction that was not committed aborts it, so an exception in
                    // sampling, building or writing leaves the drawing unchanged.
                    if (transaction != null) transaction.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage("\n参考中线生成失败：" + ex.Message);
            }
        }

        private static Autodesk.AutoCAD.DatabaseServices.ObjectId[] SelectEdge(Editor editor, string message)
        {
            PromptSelectionOptions options = new PromptSelectionOptions();
            options.MessageForAdding = message;
            // DXF group code 0 filters by entity type; the comma list limits picks to lines,
            // lightweight and old-style polylines, arcs and splines.
            SelectionFilter filter = new SelectionFilter(new[]
            {
                new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, "LINE,LWPOLYLINE,POLYLINE,ARC,SPLINE")
            });
            PromptSelectionResult result = editor.GetSelection(options, filter);
            if (result.Status != PromptStatus.OK) return new Autodesk.AutoCAD.DatabaseServices.ObjectId[0];
            return result.Value.GetObjectIds();
        }
    }
}
