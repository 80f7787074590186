/*
 * Plots each output-plan group as one multi-page PDF. It opens every member drawing read-only,
 * sets up a window plot for each page, and drives the AutoCAD publish engine through one document
 * with one page per member. Write walks the groups, reserves a file name that is not in use, and
 * passes WriteGroup to the atomic writer, which supplies a temporary path. Every member of a group
 * gets the same Success, Skipped or Failed result. WriteGroup builds all page contexts before the
 * engine starts, swaps the working database for each page, restores it afterwards and disposes the
 * contexts in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public sealed class AutoCadMultiSheetPdfWriter : IBatchPlotMultiSheetWriter
    {
        public BatchPlotBatchResult Write(BatchPlotExecutionPackage package, Action<int, int, string> reportProgress)
        {
            if (package == null) throw new ArgumentNullException("package");
            // The publish engine is process-wide, so a plot already in progress rejects the whole
            // batch before any file is touched.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting) throw new InvalidOperationException("AutoCAD is already processing another plot.");
            if (!package.OutputSettings.SupportsMultiPageFile) throw new InvalidOperationException("The selected file output device has no verified multi-page capability.");
            // ToDictionary throws on duplicate Sequence values, and a group member whose Sequence
            // is missing here throws KeyNotFoundException when it is looked up later.
            Dictionary<long, BatchPlotExecutionTask> tasks = package.Tasks.ToDictionary(x => x.Sequence);
            List<BatchPlotTaskResult> results = new List<BatchPlotTaskResult>();
            int processed = 0;
            foreach (PdfOutputPlanGroup group in package.OutputPlan.Groups)
            {
                // The path is reserved once per group, and a failed group's results still carry
                // this reserved path.
                string target = BatchPlotFileNames.NextAvailablePath(Path.GetDirectoryName(group.TargetPath), Path.GetFileName(group.TargetPath));
                try
                {
                    if (reportProgress != null) reportProgress(processed, package.Tasks.Count, "正在生成多页PDF: " + Path.GetFileName(target));
                    // The atomic writer returns the final path, which replaces target in the
                    // success results.
                    target = BatchPlotAtomicPdfOutput.Write(target, group.OutputExtension, temporaryPath => WriteGroup(group, temporaryPath, tasks, package));
                    foreach (PdfOutputPlanMember member in group.Members)
                    {
                        BatchPlotExecutionTask task = tasks[member.Sequence];
                        results.Add(Result(task, target, BatchPlotTaskStatus.Success, "多页PDF输出成功。"));
                        // processed counts tasks, not groups, so progress is measured against
                        // package.Tasks.Count.
                        processed++;
                    }
                }
                catch (Exception exception)
                {
                    // Fatal runtime errors end the whole batch; any other exception only marks
                    // this group's members, and the loop goes on to the next group.
                    if (IsFatal(exception)) throw;
                    // For example, a BatchPlotSkipException thrown by PageContext.Create for one
                    // drawing marks every page of that group Skipped rather than Failed.
                    BatchPlotTaskStatus status = exception is BatchPlotSkipException ? BatchPlotTaskStatus.Skipped : BatchPlotTaskStatus.Failed;
                    foreach (PdfOutputPlanMember member in group.Members)
                    {
                        BatchPlotExecutionTask task = tasks[member.Sequence];
                        results.Add(Result(task, target, status, "多页PDF组输出失败: " + exception.Message));
                        processed++;
                    }
                }
                if (reportProgress != null) reportProgress(processed, package.Tasks.Count, "已处理 " + processed + " / " + package.Tasks.Count);
            }
            return new BatchPlotBatchResult(results);
        }

        /// <summary>
        /// Each Begin call is paired with a flag that is set right after it succeeds and cleared
        /// right after its matching End. The finally blocks then close only the stages still open,
        /// innermost first, and TryEnd keeps the original exception.
        /// </summary>
        private static void WriteGroup(PdfOutputPlanGroup group, string target, IDictionary<long, BatchPlotExecutionTask> tasks, BatchPlotExecutionPackage package)
        {
            if (group.Members.Count == 0) throw new InvalidOperationException("PDF group has no pages.");
            // GetFullPath gives a relative target a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            List<PageContext> contexts = new List<PageContext>();
            // This is captured before PageContext.Create, which changes WorkingDatabase itself.
            Database originalDatabase = HostApplicationServices.WorkingDatabase;
            try
            {
                // All contexts are created before the engine starts, so an unreadable drawing, a
                // missing layout or a configuration error aborts the group before any plotting
                // begins.
                foreach (PdfOutputPlanMember member in group.Members) contexts.Add(PageContext.Create(tasks[member.Sequence], package.OutputSettings.ToMutableCopy(), package.Options));
                using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                using (PlotProgressDialog progress = new PlotProgressDialog(false, contexts.Count, true))
                {
                    progress.set_PlotMsgString(PlotMessageIndex.DialogTitle, "道路工具多页PDF");
                    bool plotStarted = false;
                    bool contextStarted = false;
                    bool documentStarted = false;
                    try
                    {
                        progress.OnBeginPlot();
                        plotStarted = true;
                        ((PlotProgress)progress).IsVisible = true;
                        engine.BeginPlot(progress, null);
                        contextStarted = true;
                        // The document is begun with the first page's PlotInfo and drawing, the
                        // total page count, and target as the output file.
                        HostApplicationServices.WorkingDatabase = contexts[0].Database;
                        engine.BeginDocument(contexts[0].PlotInfo, Path.GetFileName(contexts[0].Task.DrawingPath), null, contexts.Count, true, target);
                        documentStarted = true;
                        for (int index = 0; index < contexts.Count; index++)
                        {
                            PageContext context = contexts[index];
                            // Each page is generated with its own drawing as the working database.
                            HostApplicationServices.WorkingDatabase = context.Database;
                            bool pageStarted = false;
                            bool generationStarted = false;
                            try
                            {
                                // The third argument flags the last page; with three contexts it
                                // is true only at index 2.
                                engine.BeginPage(new PlotPageInfo(), context.PlotInfo, index == contexts.Count - 1, null);
                                pageStarted = true;
                                engine.BeginGenerateGraphics(null);
                                generationStarted = true;
                                engine.EndGenerateGraphics(null);
                                generationStarted = false;
                                engine.EndPage(null);
                                pageStarted = false;
                            }
                            finally
                            {
                                // Graphics generation is ended before the page, the reverse of the
                                // order they were begun.
                                if (generationStarted) TryEnd(() => engine.EndGenerateGraphics(null));
                                if (pageStarted) TryEnd(() => engine.EndPage(null));
                            }
                        }
                        engine.EndDocument(null);
                        documentStarted = false;
                        engine.EndPlot(null);
                        contextStarted = false;
                        progress.OnEndPlot();
                        plotStarted = false;
                    }
                    finally
                    {
                        // Open stages are closed in reverse order: document, then plot, then the
                        // progress dialog.
                        if (documentStarted) TryEnd(() => engine.EndDocument(null));
                        if (contextStarted) TryEnd(() => engine.EndPlot(null));
                        if (plotStarted) TryEnd(progress.OnEndPlot);
                    }
                }
            }
            finally
            {
                // The working database is restored before the contexts are disposed, so it never
                // points at a disposed database.
                HostApplicationServices.WorkingDatabase = originalDatabase;
                for (int index = contexts.Count - 1; index >= 0; index--) contexts[index].Dispose();
            }
        }

        /// <summary>
        /// Sequence is narrowed from long to int here.
        /// </summary>
        private static BatchPlotTaskResult Result(BatchPlotExecutionTask task, string outputPath, BatchPlotTaskStatus status, string message)
        {
            return new BatchPlotTaskResult
            {
                Sequence = (int)task.Sequence,
                Frame = task.ToFrame(),
                OutputPath = outputPath,
                Status = status,
                Message = message
            };
        }

        private static void TryEnd(Action action)
        {
            // Exceptions from cleanup calls are swallowed so they cannot replace the error that
            // triggered the cleanup.
            try { action(); } catch { }
        }

        /// <summary>
        /// These exceptions end the batch; all others become per-group results.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            return exception is OutOfMemoryException || exception is StackOverflowException ||
                exception is AccessViolationException || exception is AppDomainUnloadedException ||
                exception is BadImageFormatException;
        }

        /// <summary>
        /// Holds one page's open drawing, transaction, override settings and PlotInfo. They stay
        /// alive until WriteGroup's outer finally, because the engine reads them while plotting.
        /// </summary>
        private sealed class PageContext : IDisposable
        {
            public BatchPlotExecutionTask Task;
            public Database Database;
            public Transaction Transaction;
            public PlotSettings Settings;
            public PlotInfo PlotInfo;
            private PageContext() { }

            public static PageContext Create(
                BatchPlotExecutionTask task,
                BatchPlotOutputSettings output,
                BatchPlotSessionOptions options)
            {
                PageContext context = new PageContext { Task = task };
                try
                {
                    context.Database = AutoCadReadOnlyDatabaseOpener.Open(task.DrawingPath);
                    // The new drawing becomes the working database before its xrefs are resolved;
                    // WriteGroup restores the earlier one.
                    HostApplicationServices.WorkingDatabase = context.Database;
                    AutoCadReadOnlyDatabaseOpener.ResolveXrefsForPlot(context.Database, task.DrawingPath);
                    context.Transaction = context.Database.TransactionManager.StartTransaction();
                    // The lookup ignores case, and a layout that has been renamed or deleted
                    // yields ObjectId.Null.
                    ObjectId layoutId = FindLayout(context.Database, context.Transaction, task.SpaceName);
                    if (layoutId.IsNull) throw new InvalidOperationException("The planned layout no longer exists: " + task.SpaceName);
                    Layout layout = (Layout)context.Transaction.GetObject(layoutId, OpenMode.ForRead);
                    // The override settings start as a copy of the layout's own settings, so any
                    // value ApplySettings does not set keeps the layout's value.
                    context.Settings = new PlotSettings(layout.ModelType);
                    context.Settings.CopyFrom(layout);
                    PlotConfigurationResolution resolution = new AutoCadPlotEnvironmentAdapter(context.Database, context.Settings).Resolve(output);
                    if (!resolution.IsSuccess)
                    {
                        // Errors the policy classes as skips become BatchPlotSkipException, which
                        // Write reports as Skipped; all others fail the group with the error code
                        // in the message.
                        if (BatchPlotConfigurationFailurePolicy.IsExecutionSkip(resolution.ErrorCode)) throw new BatchPlotSkipException(resolution.Message);
                        throw new InvalidOperationException("Plot configuration changed [" + resolution.ErrorCode + "]: " + resolution.Message);
                    }
                    ApplySettings(context.Settings, resolution.Configuration, task, options);
                    context.PlotInfo = new PlotInfo { Layout = layoutId, OverrideSettings = context.Settings };
                    PlotInfoValidator validator = new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchDisabled };
                    // Validation runs while the context is created, so an invalid combination
                    // fails the group before the engine starts.
                    validator.Validate(context.PlotInfo);
                    return context;
                }
                catch { context.Dispose(); throw; }
            }

            private static void ApplySettings(
                PlotSettings settings,
                ResolvedPlotConfiguration resolved,
                BatchPlotExecutionTask task,
                BatchPlotSessionOptions options)
            {
                PlotSettingsValidator validator = PlotSettingsValidator.Current;
                validator.SetPlotConfigurationName(settings, resolved.DeviceName, resolved.CanonicalMediaName);
                // The lists are refreshed after the device changes and before the style sheet is
                // set.
                validator.RefreshLists(settings);
                validator.SetCurrentStyleSheet(settings, resolved.StyleSheetName);
                // The plot window is the task's frame extents.
                validator.SetPlotWindowArea(settings, new Extents2d(task.MinX, task.MinY, task.MaxX, task.MaxY));
                validator.SetPlotType(settings, PlotType.Window);
                validator.SetPlotPaperUnits(settings, options.PaperUnit == BatchPlotPaperUnit.Inches ? PlotPaperUnit.Inches : PlotPaperUnit.Millimeters);
                // Fit scales the window to the media. Otherwise a fixed custom scale is used; for
                // example, 1 and 500 gives one paper unit per 500 drawing units.
                if (options.ScaleMode == BatchPlotScaleMode.Fit)
                {
                    validator.SetUseStandardScale(settings, true);
                    validator.SetStdScaleType(settings, StdScaleType.ScaleToFit);
                }
                else
                {
                    validator.SetUseStandardScale(settings, false);
                    validator.SetCustomPrintScale(settings, new CustomScale(options.ScaleNumerator, options.ScaleDenominator));
                }
                BatchPlotResolvedOrigin origin = BatchPlotPlotOriginResolver.Resolve(options, task.MinX, task.MinY, task.MaxX, task.MaxY);
                validator.SetPlotCentered(settings, origin.Centered);
                // An explicit origin is applied only when the plot is not centered.
                if (!origin.Centered) validator.SetPlotOrigin(settings, new Point2d(origin.X, origin.Y));
            }

            private static ObjectId FindLayout(Database database, Transaction transaction, string name)
            {
                DBDictionary dictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dictionary)
                    if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)) return entry.Value;
                return ObjectId.Null;
            }

            /// <summary>
            /// Disposal runs in reverse order of creation, and nulling the fields makes a repeated
            /// call harmless.
            /// </summary>
            public void Dispose()
            {
                if (Transaction != null) Transaction.Dispose();
                if (Settings != null) Settings.Dispose();
                if (Database != null) Database.Dispose();
                Transaction = null; Settings = null; Database = null; PlotInfo = null;
            }
        }
    }
}
