/*
 * Opens a modal batch-plot wizard on the active drawing, seeded with saved output preferences, a
 * captured plot-environment snapshot and, when eligible, the current saved drawing as input. The
 * wizard is given callbacks that recognize frames and mark them as a preview, pick a partial
 * window, probe Office export and run the batch. A run re-captures the plot environment,
 * re-resolves the chosen configuration, saves it back to settings and preflights the frames. It
 * then plots CAD frames to files, multi-sheet PDFs or a printer queue, and passes approved Office
 * documents to worker-based exporters. Every stage is written to a run log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.BatchPlot;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Plugin;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcCol = Autodesk.AutoCAD.Colors;
using Exception = System.Exception;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// All helpers are static and share no fields, so every command invocation builds its wizard
    /// state, exporters and run log from scratch.
    /// </summary>
    public sealed class BatchPlotCommand
    {
        /// <summary>
        /// Both command names open the same wizard and pass no mode, so reviewing and executing
        /// both happen inside the dialog rather than being split by command.
        /// </summary>
        [CommandMethod("RDBATCHPLOT")]
        public void CreateReviewPlan()
        {
            OpenUnifiedWizard();
        }

        /// <summary>
        /// Kept as a second entry point; it behaves exactly like RDBATCHPLOT.
        /// </summary>
        [CommandMethod("RDBATCHPLOTEXEC")]
        public void ExecuteApprovedPlan()
        {
            OpenUnifiedWizard();
        }

        private static void OpenUnifiedWizard()
        {
            // With no active document there is no database to take plot settings from, so the
            // command returns without any message.
            var doc = AcadApplication.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            BatchPlotWizardState state;
            // Starts with an empty frame list; a false return means the plot environment could not
            // be captured, which the helper has already reported on the command line.
            if (!TryCreateWizardState(doc, new BatchPlotFrame[0], out state))
                return;

            // An initial recognition pass runs before the dialog opens so candidates for the
            // current input can be shown at once. Unlike the dialog's recognition callback, this
            // pass does not draw preview marks.
            var baselineResults = RecognizeWizardInputs(
                state,
                new FrameRecognitionAutoCadReader());
            state.ApplyDirectRecognitionResults(baselineResults);

            // One exporter and one merger are built per wizard session and shared by the probe
            // callback and every execution, each with a five-minute timeout handed to the worker
            // runner.
            var officeExporter = new OfficeWorkerDocumentExporter(
                new AdjacentOfficeWorkerPathResolver(),
                new OfficeWorkerProcessRunner(),
                TimeSpan.FromMinutes(5));
            var officeMerger = new OfficeWorkerPdfMerger(
                new AdjacentOfficeWorkerPathResolver(),
                new OfficeWorkerProcessRunner(),
                TimeSpan.FromMinutes(5));

            // The marker lives as long as the dialog. The recognition callback redraws marks from
            // the newest results. The partial-window callback defers to PickPartialWindow. The
            // probe callback builds its export policy from the wizard's current output selection,
            // so an unsupported selection makes CreateOfficeExportPolicy throw during probing.
            using (var marker = new AutoCadFramePreviewMarker())
            using (var dialog = new BatchPlotWizardDialog(
                state,
                current =>
                {
                    var results = RecognizeWizardInputs(
                        current,
                        new FrameRecognitionAutoCadReader());
                    // Only successfully recognized files contribute marks; see
                    // FramesFromRecognition for the filtering.
                    marker.Mark(FramesFromRecognition(results), current.Options);
                    return results;
                },
                () => PickPartialWindow(doc),
                request => officeExporter.Probe(
                    request,
                    CreateOfficeExportPolicy(
                        state.OutputSelection.CreateSettings())),
                (current, progress) =>
                {
                    // Preview marks are removed before execution starts so they are not left in
                    // the drawing while frames are plotted.
                    marker.Clear();
                    return ExecuteWizardBatch(
                        doc,
                        current,
                        progress,
                        officeExporter,
                        officeMerger);
                }))
            {
                // ShowModalDialog blocks until the wizard closes; every callback above runs while
                // it is open, on the document captured at the start.
                CadApp.ShowModalDialog(dialog);
            }
        }

        /// <summary>
        /// Returns null when the user cancels or gives no input at either prompt, and throws on any
        /// other prompt failure. On success it returns the window as a WCS axis-aligned extent,
        /// together with the UCS matrix, UTC capture time, drawing path, current layout name and
        /// the four WCS corners.
        /// </summary>
        private static BatchPlotWindowSnapshot PickPartialWindow(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            var editor = document.Editor;
            var firstOptions = new PromptPointOptions(
                "\n请指定部分识别区域的第一角点: ");
            var first = editor.GetPoint(firstOptions);
            if (first.Status == PromptStatus.Cancel || first.Status == PromptStatus.None)
                return null;
            // Statuses other than OK, Cancel and None are treated as errors rather than as a
            // cancel, so the wizard sees an exception instead of a null window.
            if (first.Status != PromptStatus.OK)
                throw new InvalidOperationException("第一角点拾取失败。");

            var secondOptions = new PromptCornerOptions(
                "\n请指定部分识别区域的对角点: ",
                first.Value);
            var second = editor.GetCorner(secondOptions);
            if (second.Status == PromptStatus.Cancel || second.Status == PromptStatus.None)
                return null;
            if (second.Status != PromptStatus.OK)
                throw new InvalidOperationException("对角点拾取失败。");

            var ucsToWcs = editor.CurrentUserCoordinateSystem;
            var firstUcs = first.Value;
            var secondUcs = second.Value;
            // Degeneracy is checked first in UCS, where the user actually dragged the rectangle,
            // before any transform is applied.
            if (!BatchPlotWindowGeometry.IsNonDegenerateUcsRectangle(
                    firstUcs.X,
                    firstUcs.Y,
                    secondUcs.X,
                    secondUcs.Y))
                throw new InvalidOperationException(
                    "部分区域在当前UCS中不能退化为点或直线。");

            // Corners are listed in order around the rectangle: the first pick, then (second X,
            // first Y), the second pick, then (first X, second Y). Each corner is transformed to
            // WCS. With a rotated UCS the WCS extent is the bounding box of the rotated rectangle;
            // for example, a 10 by 10 square in a UCS rotated 45 degrees gives a box about 14.14
            // wide and 14.14 high.
            var corners = new[]
            {
                firstUcs,
                new Point3d(secondUcs.X, firstUcs.Y, firstUcs.Z),
                secondUcs,
                new Point3d(firstUcs.X, secondUcs.Y, secondUcs.Z)
            }.Select(x => x.TransformBy(ucsToWcs)).ToArray();
            var minX = corners.Min(x => x.X);
            var minY = corners.Min(x => x.Y);
            var maxX = corners.Max(x => x.X);
            var maxY = corners.Max(x => x.Y);
            // A rectangle that is valid in UCS can still be flat in WCS XY, for example when the
            // UCS plane stands perpendicular to the WCS XY plane, so the extent is checked again
            // after the transform.
            if (maxX <= minX || maxY <= minY)
                throw new InvalidOperationException(
                    "部分区域不能退化为点或直线。");
            // A saved file path is required because the snapshot records which drawing the window
            // belongs to; an unsaved drawing has an empty Filename and makes this method throw.
            var displayPath = document.Database.Filename;
            if (string.IsNullOrEmpty(displayPath))
                throw new InvalidOperationException(
                    "当前DWG尚未保存，无法建立可复验的部分区域快照。");
            return new BatchPlotWindowSnapshot(
                minX,
                minY,
                maxX,
                maxY,
                ucsToWcs.ToArray(),
                DateTime.UtcNow,
                displayPath,
                LayoutManager.Current.CurrentLayout,
                corners.SelectMany(x => new[] { x.X, x.Y }).ToArray());
        }

        /// <summary>
        /// Flattens recognition results into frames for the preview marker. Files that are null or
        /// have a status other than Success are skipped entirely, and null candidates are dropped.
        /// Print copies each candidate's SelectedForPrint, and the list is returned read-only.
        /// </summary>
        private static IList<BatchPlotFrame> FramesFromRecognition(
            IEnumerable<FrameRecognitionFileResult> results)
        {
            var frames = new List<BatchPlotFrame>();
            foreach (var file in results ?? new FrameRecognitionFileResult[0])
            {
                if (file == null || file.Status != FrameRecognitionFileStatus.Success)
                    continue;
                foreach (var candidate in file.Candidates)
                {
                    if (candidate == null) continue;
                    frames.Add(new BatchPlotFrame
                    {
                        DrawingPath = candidate.DrawingPath,
                        SpaceName = candidate.SpaceName,
                        EntityHandle = candidate.EntityHandle,
                        MinX = candidate.Bounds.MinX,
                        MinY = candidate.Bounds.MinY,
                        MaxX = candidate.Bounds.MaxX,
                        MaxY = candidate.Bounds.MaxY,
                        Print = candidate.SelectedForPrint
                    });
                }
            }
            return frames.AsReadOnly();
        }

        /// <summary>
        /// Calls the reader once per batch supplied by the state and concatenates the results in
        /// batch order. Every batch shares the same options built from the state.
        /// </summary>
        private static IList<FrameRecognitionFileResult>
            RecognizeWizardInputs(
                BatchPlotWizardState state,
                IBatchPlotFrameReader reader)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (reader == null) throw new ArgumentNullException("reader");
            var options = CreateRecognitionOptions(state);
            var results = new List<FrameRecognitionFileResult>();
            foreach (var batch in state.GetRecognitionBatches())
                results.AddRange(reader.RecognizeFiles(batch, options));
            return results.AsReadOnly();
        }

        private static FrameRecognitionOptions CreateRecognitionOptions(
            BatchPlotWizardState state)
        {
            if (state == null) throw new ArgumentNullException("state");
            // A search window is passed only when the plot area mode is PartialWindow. Any other
            // mode sends null, even if a partial window is still stored in the options.
            return new FrameRecognitionOptions
            {
                RecognitionMode = state.Options.RecognitionMode,
                FrameSources = state.Options.FrameSources,
                SearchWindow = state.Options.PlotAreaMode ==
                    BatchPlotPlotAreaMode.PartialWindow
                    ? state.Options.PartialWindow
                    : null
            };
        }

        /// <summary>
        /// Returns false only when environment capture throws PlotEnvironmentApiException; other
        /// exceptions propagate to the command. An unsaved, modified or unsupported drawing still
        /// yields true, just without a current input. The template plot settings are disposed
        /// before this method returns.
        /// </summary>
        private static bool TryCreateWizardState(
            Document doc,
            IList<BatchPlotFrame> initialFrames,
            out BatchPlotWizardState state)
        {
            state = null;
            // Preferences are loaded from the default settings path. The same store instance is
            // later captured by the preference session's save delegate.
            var settingsStore = new SettingsStore(SettingsStore.GetDefaultPath());
            var settings = settingsStore.Load();
            using (var templatePlotSettings = CreateCurrentPlotTemplate(doc.Database))
            {
                PlotEnvironmentSnapshot snapshot;
                try
                {
                    var environment = new AutoCadPlotEnvironmentAdapter(
                        doc.Database,
                        templatePlotSettings);
                    snapshot = environment.Capture();
                }
                catch (PlotEnvironmentApiException ex)
                {
                    doc.Editor.WriteMessage(
                        "\n无法读取当前 AutoCAD 打印环境: " + ex.Message);
                    return false;
                }

                // The output is seeded from the last saved preferences and passed to the selection
                // model together with the freshly captured inventory and diagnostics.
                var output = new BatchPlotOutputSettings
                {
                    DeviceName = settings.BatchPlotDeviceName,
                    CanonicalMediaName = settings.BatchPlotCanonicalMediaName,
                    ColorDependentStyleSheetName =
                        settings.BatchPlotColorDependentStyleSheetName,
                    OutputKind = settings.BatchPlotOutputKind,
                    OutputExtension = settings.BatchPlotOutputExtension
                };
                var selection = new BatchPlotOutputSelectionModel(
                    snapshot.Inventory,
                    output,
                    snapshot.Diagnostics);
                // The preference session receives a save delegate, so candidate preferences chosen
                // in the wizard are persisted through the store that loaded them.
                state = new BatchPlotWizardState(
                    selection,
                    initialFrames,
                    new BatchPlotOutputPreferenceSession(
                        settings,
                        candidate => settingsStore.Save(candidate)));
                var drawingPath = doc.Database.Filename;
                // An empty Filename marks a template or a new, unsaved drawing; it is reported and
                // left out of the input list.
                if (string.IsNullOrEmpty(drawingPath))
                {
                    doc.Editor.WriteMessage(
                        "\n当前DWG尚未保存；不会把模板或临时图形加入批量列表。请先另存为DWG/DXF后重新打开批量打印窗口。");
                }
                else if (Convert.ToInt32(
                        AcadApplication.GetSystemVariable("DBMOD")) != 0)
                {
                    doc.Editor.WriteMessage(
                        "\n当前DWG有未保存修改；为避免识别磁盘旧版，请先保存后再识别。");
                }
                else
                {
                    string canonicalPath;
                    bool isDwg;
                    string message;
                    // Only a path that passes the eligibility check becomes the current input. The
                    // state receives the canonical path, the isDwg flag and the current layout
                    // name; a rejected path only shows the check's message.
                    if (BatchPlotInputEligibility.TryGetSupportedDrawingPath(
                            drawingPath,
                            out canonicalPath,
                            out isDwg,
                            out message))
                    {
                        state.SetCurrentInput(
                            canonicalPath,
                            isDwg,
                            LayoutManager.Current.CurrentLayout);
                    }
                    else
                    {
                        doc.Editor.WriteMessage("\n" + message);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Wraps the validated run in the execution gate and a run log. A completed run logs its
        /// success, failed and skipped totals and attaches the log path to the response.
        /// Cancellation and other exceptions are logged with a stage and a code, then rethrown
        /// unchanged to the wizard.
        /// </summary>
        private static BatchPlotWizardExecutionResponse
            ExecuteWizardBatch(
                Document doc,
                BatchPlotWizardState state,
                Action<int, int, string> reportProgress,
                IDocumentPdfExporter officeExporter,
                IPdfMerger officeMerger)
        {
            var runLog = StartRunLog(state);
            try
            {
                var response = BatchPlotWizardExecutionGate.Execute(state, () =>
                    ExecuteValidatedWizardBatch(
                        doc,
                        state,
                        reportProgress,
                        officeExporter,
                        officeMerger,
                        runLog));
                // The response, or its Result, may be null; the end entry then records that no
                // batch result came back, and LogPath is set only on a non-null response.
                var finalResult = response == null ? null : response.Result;
                runLog.End(
                    "RUN_COMPLETED",
                    finalResult == null
                        ? "执行完成但未返回批次结果。"
                        : "success=" + finalResult.SuccessCount +
                          ";failed=" + finalResult.FailedCount +
                          ";skipped=" + finalResult.SkippedCount);
                if (response != null) response.LogPath = runLog.Path;
                return response;
            }
            catch (OperationCanceledException cancellation)
            {
                runLog.Stage("Cancelled", "RUN_CANCELLED", string.Empty, string.Empty, cancellation.Message);
                runLog.End("RUN_CANCELLED", cancellation.Message);
                throw;
            }
            catch (Exception ex)
            {
                // The failure code comes from FailureCode, so a TimeoutException or a message
                // mentioning a timeout, exit code or cleanup gets a specific code instead of
                // TOP_LEVEL_EXCEPTION.
                runLog.Stage("Failed", FailureCode(ex), string.Empty, string.Empty, ex.GetType().Name + ": " + ex.Message);
                runLog.End("RUN_FAILED", ex.Message);
                throw;
            }
            finally
            {
                // The log is disposed before it is reported, so ReportRunLog reads Path and
                // LastError after the log has closed, on success and failure alike.
                runLog.Dispose();
                ReportRunLog(doc, runLog);
            }
        }

        /// <summary>
        /// Order matters: refresh the environment, resolve and validate the configuration, build
        /// and check the output plan, save settings, preflight frames, run exactly one CAD path,
        /// optionally run the Office-only pass, then report. A failure before the save leaves
        /// stored settings untouched.
        /// </summary>
        private static BatchPlotWizardExecutionResponse ExecuteValidatedWizardBatch(
                Document doc,
                BatchPlotWizardState state,
                Action<int, int, string> reportProgress,
                IDocumentPdfExporter officeExporter,
                IPdfMerger officeMerger,
                BatchPlotRunLog runLog)
        {
            var output = state.OutputSelection.CreateSettings();
            BatchPlotOutputSettings resolvedOutput;
            bool isInteractive;
            IList<BatchPlotFrame> frames;
            PdfOutputPlanResult outputPlan;
            PluginSettings latestSettings;
            using (var templatePlotSettings = CreateCurrentPlotTemplate(doc.Database))
            {
                PlotEnvironmentSnapshot snapshot;
                try
                {
                    var environment = new AutoCadPlotEnvironmentAdapter(
                        doc.Database,
                        templatePlotSettings);
                    snapshot = environment.Capture();
                }
                catch (PlotEnvironmentApiException ex)
                {
                    // This wraps the capture failure with the original as its inner exception;
                    // nothing has been saved or written yet.
                    throw new InvalidOperationException(
                        "确认前刷新打印环境失败，未保存设置: " + ex.Message,
                        ex);
                }

                // The wizard's selection is re-resolved against the fresh inventory. From here on
                // only the resolved values are used, including the destination kind and Windows
                // queue, which the raw selection may not carry.
                var resolution = PlotConfigurationResolver.Resolve(
                    output,
                    snapshot.Inventory,
                    DrawingPlotStyleMode.ColorDependent);
                if (!resolution.IsSuccess)
                    throw new InvalidOperationException(
                        "打印配置已变化，未保存设置: " + resolution.Message);
                var resolved = resolution.Configuration;
                resolvedOutput = new BatchPlotOutputSettings
                {
                    DeviceName = resolved.DeviceName,
                    CanonicalMediaName = resolved.CanonicalMediaName,
                    ColorDependentStyleSheetName = resolved.StyleSheetName,
                    OutputKind = resolved.OutputKind,
                    OutputExtension = resolved.OutputExtension,
                    DestinationKind = resolved.DestinationKind,
                    WindowsPrinterQueue = resolved.WindowsPrinterQueue
                };
                runLog.Stage(
                    "Validated",
                    "OUTPUT_CONFIGURATION_VALID",
                    string.Empty,
                    string.Empty,
                    "destination=" + resolved.DestinationKind +
                    ";device=" + resolved.DeviceName +
                    ";queue=" + (resolved.WindowsPrinterQueue ?? string.Empty));
            }
            // An interactive printer-queue destination uses only approved frames and builds no PDF
            // output plan. Other destinations use the execution frames and a plan checked against
            // output paths that exist right now.
            isInteractive =
                resolvedOutput.DestinationKind ==
                BatchPlotDestinationKind.PrinterQueueInteractive;
            frames = isInteractive
                ? state.GetOrderedApprovedFrames()
                : state.GetOrderedExecutionFrames();
            outputPlan = frames.Count == 0 || isInteractive
                ? null
                : state.BuildPdfOutputPlan(
                    state.CaptureExistingOutputPaths(resolvedOutput),
                    resolvedOutput);
            if (outputPlan != null && !outputPlan.IsSuccess)
            {
                throw new InvalidOperationException(
                    "PDF输出计划复验失败，未开始输出: " +
                    string.Join(
                        " | ",
                        outputPlan.Errors.Select(x => x.Message).ToArray()));
            }
            // Maps each plan group's target path by the sequence of its first member. The per-file
            // paths look targets up by task sequence, so every task reaching them must be the
            // first member of a group, and ToDictionary throws if two groups share a first
            // sequence.
            var targetBySequence = outputPlan == null
                ? new Dictionary<int, string>()
                : outputPlan.Groups.ToDictionary(
                    x => (int)x.Members[0].Sequence,
                    x => x.TargetPath);
            // Settings are reloaded from disk rather than reusing the wizard's copy, and only the
            // batch-plot output fields are overwritten before saving. For interactive runs the
            // output kind is reset to Unconfigured and the extension emptied.
            var latestStore = new SettingsStore(SettingsStore.GetDefaultPath());
            latestSettings = latestStore.Load();
            latestSettings.BatchPlotDeviceName = resolvedOutput.DeviceName;
            latestSettings.BatchPlotCanonicalMediaName = resolvedOutput.CanonicalMediaName;
            latestSettings.BatchPlotColorDependentStyleSheetName =
                resolvedOutput.ColorDependentStyleSheetName;
            latestSettings.BatchPlotOutputKind =
                isInteractive
                    ? BatchPlotOutputKind.Unconfigured
                    : resolvedOutput.OutputKind;
            latestSettings.BatchPlotOutputExtension =
                isInteractive ? string.Empty : resolvedOutput.OutputExtension;
            latestStore.Save(latestSettings);

            reportProgress(0, frames.Count, "正在准备已识别图框并验证真实打印配置…");
            // An empty frame list gets an empty preflight result without calling the runner. Ready
            // tasks are logged as validated, and results that preflight already produced are
            // logged through LogTaskResult.
            var preflight = frames.Count == 0
                ? new BatchPlotPreflightResult()
                : BatchPlotBatchRunner.PrepareRecognizedFrames(frames);
            foreach (var task in preflight.ReadyTasks)
            {
                LogFrameStage(runLog, task.Frame, "Validated", "FRAME_VALIDATED", string.Empty);
            }
            foreach (var preflightResult in preflight.Results)
            {
                LogTaskResult(runLog, preflightResult);
            }

            var cadApprovedItems = state.ApprovedDocumentItems;
            // Mixed output applies only when both CAD frames and approved document items exist.
            // The single-combined-file mode is rejected for that case before any Office work
            // starts.
            var useMixedOutput = frames.Count != 0 && cadApprovedItems.Count != 0;
            BatchPlotBatchResult result;
            if (useMixedOutput)
            {
                if (state.PdfMode == BatchPlotPdfMode.OneCombinedFile)
                    throw new InvalidOperationException(
                        "CAD与Office混合的全部合并尚无统一原子发布计划；"
                            + "请选择逐文件输出。未开始Office输出。");
                result = ExecuteMixedSourcesInStateOrder(
                    state,
                    preflight,
                    outputPlan,
                    targetBySequence,
                    resolvedOutput,
                    officeExporter,
                    officeMerger,
                    runLog,
                    reportProgress);
            }
            else if (isInteractive)
            {
                // A background-plot scope wraps the printer-queue submission; a warning it reports
                // while restoring is logged as a CleanupWarning stage. Each queue progress item is
                // logged with its stage, code and elapsed milliseconds.
                var plotter = new AutoCadPdfPlotter(resolvedOutput, state.Options.Clone());
                using (var backgroundPlot = AutoCadBackgroundPlotScope.Enter(
                    warning => runLog.Stage(
                        "CleanupWarning",
                        "BACKGROUND_PLOT_RESTORE_FAILED",
                        string.Empty,
                        string.Empty,
                        warning)))
                result = BatchPlotBatchRunner.ExecutePrinterQueue(
                    preflight,
                    resolvedOutput.WindowsPrinterQueue,
                    plotter,
                    item => LogFrameStage(
                        runLog,
                        item.Frame,
                        item.Stage,
                        item.Code,
                        "ElapsedMs=" + item.ElapsedMilliseconds +
                        (string.IsNullOrEmpty(item.Message)
                            ? string.Empty
                            : "; " + item.Message)),
                    reportProgress);
            }
            else if (outputPlan == null)
            {
                // Reached only for a non-interactive run with no frames, so the CAD part of the
                // result is empty.
                result = new BatchPlotBatchResult(new BatchPlotTaskResult[0]);
            }
            else if (outputPlan.RequiresMultiSheet)
            {
                // With no ready tasks only the preflight results remain. Otherwise the plan is
                // narrowed to ready tasks and written as multi-sheet output, with preflight
                // results listed before the writer's results.
                if (preflight.ReadyTasks.Count == 0)
                {
                    result = new BatchPlotBatchResult(preflight.Results);
                }
                else
                {
                    var readyOutputPlan = FilterPlanForReadyTasks(
                        outputPlan,
                        preflight.ReadyTasks);
                    var package = new BatchPlotExecutionPackage(
                        preflight.ReadyTasks,
                        readyOutputPlan,
                        state.Options,
                        resolvedOutput);
                    var multiSheetResult = new AutoCadMultiSheetPdfWriter()
                        .Write(package, reportProgress);
                    result = new BatchPlotBatchResult(
                        preflight.Results.Concat(multiSheetResult.Results));
                }
            }
            else
            {
                // Each prepared task's planned target is passed through NextAvailablePath, using
                // the planned directory and file name. A task whose sequence has no planned target
                // throws from inside the runner's callback.
                var plotter = new AutoCadPdfPlotter(resolvedOutput, state.Options.Clone());
                result = BatchPlotBatchRunner.Execute(
                    preflight,
                    preparedTask =>
                    {
                        string target;
                        if (!targetBySequence.TryGetValue(
                                preparedTask.Sequence,
                                out target))
                            throw new InvalidOperationException(
                                "PDF输出计划缺少序号 " +
                                preparedTask.Sequence + "。");
                        return BatchPlotFileNames.NextAvailablePath(
                            Path.GetDirectoryName(target),
                            Path.GetFileName(target));
                    },
                    plotter.Plot,
                    reportProgress);
            }

            // Handles approved document items when the run was not mixed. The whole approved list
            // gets one plan with a fixed combined file name, and PdfMergerAvailable is false
            // whenever no merger was supplied.
            if (!useMixedOutput && cadApprovedItems.Count != 0)
            {
                if (state.PdfMode == BatchPlotPdfMode.OneCombinedFile && frames.Count != 0)
                    throw new InvalidOperationException(
                        "CAD与Office混合的全部合并尚无统一原子发布计划；"
                            + "请选择逐文件输出。未开始Office输出。");
                var officePolicy = CreateOfficeExportPolicy(resolvedOutput);
                // The cast assumes BatchPlotPdfMode and PdfOutputPlanMode share underlying values.
                var mixedPlan = MixedBatchPrintPlanner.Build(
                    cadApprovedItems,
                    new MixedBatchPrintPlanOptions
                    {
                        Mode = (PdfOutputPlanMode)state.PdfMode,
                        OutputDirectory = state.OutputDirectory,
                        FileNamePrefix = state.FileNamePrefix,
                        CombinedFileName = "批量Office输出.pdf",
                        PdfMergerAvailable = officeMerger != null &&
                            officeMerger.IsAvailable,
                        ExportPolicy = officePolicy
                    });
                if (!mixedPlan.IsSuccess)
                    throw new InvalidOperationException(
                        "Office输出计划复验失败：" +
                        string.Join(
                            " | ",
                            mixedPlan.Errors.Select(x => x.Message).ToArray()));
                // A WorkerStarted entry is logged for every item before the coordinator runs; a
                // null item or source logs an empty path.
                foreach (var item in cadApprovedItems)
                    runLog.Stage(
                        "WorkerStarted",
                        "OFFICE_WORKER_STARTED",
                        item == null || item.Source == null ? string.Empty : item.Source.FullPath,
                        string.Empty,
                        "Office文档已进入Worker执行阶段。");
                var officeResult = OfficeDocumentBatchCoordinator.Execute(
                    mixedPlan,
                    officePolicy,
                    officeExporter,
                    officeMerger,
                    reportProgress);
                foreach (var officeItem in officeResult.Results)
                {
                    var path = officeItem == null || officeItem.Item == null || officeItem.Item.Source == null
                        ? string.Empty
                        : officeItem.Item.Source.FullPath;
                    // Printer submission is tested before status, so an item completed as
                    // SubmittedToPrinter is logged as QueueConfirmed whatever its status.
                    // Otherwise Success maps to Submitted with OUTPUT_CREATED, Skipped to Skipped
                    // with ITEM_SKIPPED, and anything else to Failed with a code derived from its
                    // message.
                    var stage = officeItem != null && officeItem.CompletionKind == BatchPlotCompletionKind.SubmittedToPrinter
                        ? "QueueConfirmed"
                        : officeItem != null && officeItem.Status == BatchPlotTaskStatus.Success
                            ? "Submitted"
                            : officeItem != null && officeItem.Status == BatchPlotTaskStatus.Skipped
                                ? "Skipped" : "Failed";
                    var messageCode = officeItem != null && officeItem.CompletionKind == BatchPlotCompletionKind.SubmittedToPrinter
                        ? "QUEUE_CONFIRMED" : officeItem != null && officeItem.Status == BatchPlotTaskStatus.Success
                            ? "OUTPUT_CREATED" : officeItem != null && officeItem.Status == BatchPlotTaskStatus.Skipped
                            ? "ITEM_SKIPPED" : FailureCode(officeItem == null ? string.Empty : officeItem.Message, "ITEM_FAILED");
                    runLog.Stage(
                        stage,
                        messageCode,
                        path,
                        string.Empty,
                        officeItem == null ? "Office结果项为空。" : officeItem.Message);
                }
                // Office results are appended after the CAD results, and their sequences continue
                // from the list count; with 3 CAD results, the first Office result gets sequence
                // 4.
                var mergedResults = new List<BatchPlotTaskResult>(result.Results);
                foreach (var officeItem in officeResult.Results)
                {
                    mergedResults.Add(new BatchPlotTaskResult
                    {
                        Sequence = mergedResults.Count + 1,
                        OutputPath = officeItem.OutputPath,
                        Status = officeItem.Status,
                        CompletionKind = officeItem.CompletionKind,
                        Message = "Office文件=" + officeItem.Item.Source.FullPath +
                            "；" + officeItem.Message
                    });
                }
                result = new BatchPlotBatchResult(mergedResults);
            }

            // For interactive runs, per-frame stages were already logged by the queue callback, so
            // result logging is skipped here. A success without an output path, such as a printer
            // submission, prints its message instead.
            foreach (var item in result.Results)
            {
                if (!isInteractive)
                    LogTaskResult(runLog, item);
                if (item.Status == BatchPlotTaskStatus.Success && !string.IsNullOrEmpty(item.OutputPath))
                    doc.Editor.WriteMessage("\n已输出: " + item.OutputPath);
                else if (item.Status == BatchPlotTaskStatus.Success)
                    doc.Editor.WriteMessage("\n" + item.Message);
                else if (item.Status == BatchPlotTaskStatus.Failed)
                    doc.Editor.WriteMessage("\n输出失败: " + item.Message);
                else if (item.Status == BatchPlotTaskStatus.Skipped)
                    doc.Editor.WriteMessage("\n已跳过: " + item.Message);
            }
            runLog.AppendReport(result.ToReportText());
            doc.Editor.WriteMessage(
                "\n批量打印完成：成功 " + result.SuccessCount +
                "，失败 " + result.FailedCount +
                "，跳过 " + result.SkippedCount + "。");
            // The response message is the same fixed guidance text whatever the outcome; the
            // counts are carried in Result.
            return new BatchPlotWizardExecutionResponse
            {
                Result = result,
                LogPath = runLog.Path,
                Message = "失败任务保留在结果和日志中；请修正图纸或打印环境后重新运行向导。"
            };
        }

        /// <summary>
        /// Walks sources in the wizard's order. For each source id, the CAD ready tasks and
        /// preflight results whose normalized drawing path matches are run as their own sub-batch
        /// using the same destination rules. The approved document with that key is then exported
        /// alone, so CAD and Office outputs follow the user's ordering.
        /// </summary>
        private static BatchPlotBatchResult ExecuteMixedSourcesInStateOrder(
            BatchPlotWizardState state,
            BatchPlotPreflightResult preflight,
            PdfOutputPlanResult outputPlan,
            IDictionary<int, string> targetBySequence,
            BatchPlotOutputSettings outputSettings,
            IDocumentPdfExporter officeExporter,
            IPdfMerger officeMerger,
            BatchPlotRunLog runLog,
            Action<int, int, string> reportProgress)
        {
            var results = new List<BatchPlotTaskResult>();
            var officePolicy = CreateOfficeExportPolicy(outputSettings);
            // Keys are normalized paths compared without case, matching the comparisons below.
            // ToDictionary throws if two approved documents normalize to the same key.
            var documentLookup = state.ApprovedDocumentItems.ToDictionary(
                x => BatchPlotPathKey.Normalize(x.Source.FullPath),
                x => x,
                StringComparer.OrdinalIgnoreCase);
            foreach (var sourceId in state.GetOrderedSourceIds())
            {
                var sourcePreflight = new BatchPlotPreflightResult();
                foreach (var task in preflight.ReadyTasks)
                {
                    if (task != null && task.Frame != null &&
                        string.Equals(
                            BatchPlotPathKey.Normalize(task.Frame.DrawingPath),
                            sourceId,
                            StringComparison.OrdinalIgnoreCase))
                        sourcePreflight.ReadyTasks.Add(task);
                }
                foreach (var result in preflight.Results)
                {
                    if (result != null && result.Frame != null &&
                        string.Equals(
                            BatchPlotPathKey.Normalize(result.Frame.DrawingPath),
                            sourceId,
                            StringComparison.OrdinalIgnoreCase))
                        sourcePreflight.Results.Add(result);
                }
                // A source with neither ready tasks nor preflight results skips CAD plotting but
                // is still checked against the document lookup.
                if (sourcePreflight.ReadyTasks.Count != 0 ||
                    sourcePreflight.Results.Count != 0)
                {
                    BatchPlotBatchResult cadResult;
                    if (outputSettings.DestinationKind ==
                        BatchPlotDestinationKind.PrinterQueueInteractive)
                    {
                        var plotter = new AutoCadPdfPlotter(
                            outputSettings,
                            state.Options.Clone());
                        using (var backgroundPlot = AutoCadBackgroundPlotScope.Enter(
                            warning => runLog.Stage(
                                "CleanupWarning",
                                "BACKGROUND_PLOT_RESTORE_FAILED",
                                sourceId,
                                string.Empty,
                                warning)))
                        cadResult = BatchPlotBatchRunner
                            .ExecutePrinterQueue(
                                sourcePreflight,
                                outputSettings.WindowsPrinterQueue,
                                plotter,
                                item => LogFrameStage(
                                    runLog,
                                    item.Frame,
                                    item.Stage,
                                    item.Code,
                                    "ElapsedMs=" + item.ElapsedMilliseconds.ToString() +
                                    (string.IsNullOrEmpty(item.Message)
                                        ? string.Empty
                                        : "; " + item.Message)),
                                reportProgress);
                    }
                    else if (outputPlan != null && outputPlan.RequiresMultiSheet)
                    {
                        // The whole output plan is narrowed to this source's ready tasks, so each
                        // source's multi-sheet write sees only its own plan members.
                        if (sourcePreflight.ReadyTasks.Count == 0)
                        {
                            cadResult = new BatchPlotBatchResult(
                                sourcePreflight.Results);
                        }
                        else
                        {
                            var readyOutputPlan = FilterPlanForReadyTasks(
                                outputPlan,
                                sourcePreflight.ReadyTasks);
                            var package = new BatchPlotExecutionPackage(
                                sourcePreflight.ReadyTasks,
                                readyOutputPlan,
                                state.Options,
                                outputSettings);
                            var multiSheetResult = new AutoCadMultiSheetPdfWriter()
                                .Write(package, reportProgress);
                            cadResult = new BatchPlotBatchResult(
                                sourcePreflight.Results.Concat(multiSheetResult.Results));
                        }
                    }
                    else
                    {
                        var plotter = new AutoCadPdfPlotter(
                            outputSettings,
                            state.Options.Clone());
                        cadResult = BatchPlotBatchRunner.Execute(
                            sourcePreflight,
                            preparedTask =>
                        {
                            string target;
                            if (!targetBySequence.TryGetValue(
                                    preparedTask.Sequence,
                                    out target))
                                throw new InvalidOperationException(
                                    "PDF output plan is missing sequence " +
                                    preparedTask.Sequence + ".");
                            return BatchPlotFileNames.NextAvailablePath(
                                Path.GetDirectoryName(target),
                                Path.GetFileName(target));
                        },
                            plotter.Plot,
                            reportProgress);
                    }
                    results.AddRange(cadResult.Results);
                }
                BatchPrintItem documentItem;
                // Source ids with no approved document, such as drawings, go straight to the next
                // source.
                if (!documentLookup.TryGetValue(sourceId, out documentItem))
                    continue;
                // Each document gets a one-item plan with the shared policy. The caller rejects
                // the combined mode before reaching this method.
                var officePlan = MixedBatchPrintPlanner.Build(
                    new[] { documentItem },
                    new MixedBatchPrintPlanOptions
                    {
                        Mode = (PdfOutputPlanMode)state.PdfMode,
                        OutputDirectory = state.OutputDirectory,
                        FileNamePrefix = state.FileNamePrefix,
                        CombinedFileName = "BatchOfficeOutput.pdf",
                        PdfMergerAvailable = officeMerger != null &&
                            officeMerger.IsAvailable,
                        ExportPolicy = officePolicy
                    });
                if (!officePlan.IsSuccess)
                    throw new InvalidOperationException(
                        string.Join(
                            " | ",
                            officePlan.Errors.Select(x => x.Message).ToArray()));
                runLog.Stage("WorkerStarted", "OFFICE_WORKER_STARTED", documentItem.Source.FullPath, string.Empty, "Office document entered the worker stage.");
                var officeResult = OfficeDocumentBatchCoordinator.Execute(
                    officePlan,
                    officePolicy,
                    officeExporter,
                    officeMerger,
                    reportProgress);
                foreach (var officeItem in officeResult.Results)
                {
                    // Here status is tested first, so only a Success item can be logged as
                    // QueueConfirmed. The message code is OUTPUT_COMPLETED for Success and
                    // ITEM_FAILED for every other status.
                    var stage = officeItem.Status == BatchPlotTaskStatus.Success
                        ? officeItem.CompletionKind == BatchPlotCompletionKind.SubmittedToPrinter
                            ? "QueueConfirmed" : "Submitted"
                        : officeItem.Status == BatchPlotTaskStatus.Skipped
                            ? "Skipped" : "Failed";
                    runLog.Stage(stage, officeItem.Status == BatchPlotTaskStatus.Success ? "OUTPUT_COMPLETED" : "ITEM_FAILED", documentItem.Source.FullPath, string.Empty, officeItem.Message);
                    results.Add(new BatchPlotTaskResult
                    {
                        Sequence = results.Count + 1,
                        OutputPath = officeItem.OutputPath,
                        Status = officeItem.Status,
                        CompletionKind = officeItem.CompletionKind,
                        Message = "OfficeFile=" + documentItem.Source.FullPath +
                            "; " + officeItem.Message
                    });
                }
            }
            return new BatchPlotBatchResult(results);
        }

        /// <summary>
        /// If reading the output selection throws, for example with a null state, a fallback log
        /// with an "Unresolved" destination is started and the cause is recorded as
        /// LOG_CONTEXT_FAILED. An exception from the fallback Start itself propagates.
        /// </summary>
        private static BatchPlotRunLog StartRunLog(BatchPlotWizardState state)
        {
            try
            {
                var selected = state.OutputSelection.CreateSettings();
                return BatchPlotRunLog.Start(
                    state.OutputDirectory,
                    selected.DestinationKind == BatchPlotDestinationKind.PrinterQueueInteractive,
                    selected.DestinationKind.ToString(),
                    selected.DeviceName,
                    selected.WindowsPrinterQueue);
            }
            catch (Exception ex)
            {
                var log = BatchPlotRunLog.Start(state == null ? string.Empty : state.OutputDirectory, false, "Unresolved", string.Empty, string.Empty);
                log.Stage("Failed", "LOG_CONTEXT_FAILED", string.Empty, string.Empty, ex.GetType().Name + ": " + ex.Message);
                return log;
            }
        }

        /// <summary>
        /// The location column is "space/handle"; missing parts become empty, so a frame with only
        /// a space name logs as "Model/". Null log or frame writes nothing.
        /// </summary>
        private static void LogFrameStage(BatchPlotRunLog log, BatchPlotFrame frame, string stage, string code, string message)
        {
            if (log == null || frame == null)
                return;
            log.Stage(
                stage,
                code,
                frame.DrawingPath,
                (frame.SpaceName ?? string.Empty) + "/" + (frame.EntityHandle ?? string.Empty),
                message);
        }

        /// <summary>
        /// Stage precedence is Skipped, then Failed, then SubmittedToPrinter, then Success, else
        /// Validated; the code follows the same order.
        /// </summary>
        private static void LogTaskResult(
            BatchPlotRunLog log,
            BatchPlotTaskResult result)
        {
            if (log == null || result == null)
                return;
            var stage = result.Status == BatchPlotTaskStatus.Skipped
                ? "Skipped"
                : result.Status == BatchPlotTaskStatus.Failed
                    ? "Failed"
                    : result.CompletionKind == BatchPlotCompletionKind.SubmittedToPrinter
                        ? "QueueConfirmed"
                        : result.Status == BatchPlotTaskStatus.Success
                            ? "Submitted"
                            : "Validated";
            var code = result.Status == BatchPlotTaskStatus.Skipped
                ? "ITEM_SKIPPED"
                : result.Status == BatchPlotTaskStatus.Failed
                    ? FailureCode(result.Message, "ITEM_FAILED")
                    : result.CompletionKind == BatchPlotCompletionKind.SubmittedToPrinter
                        ? "QUEUE_CONFIRMED"
                        : result.Status == BatchPlotTaskStatus.Success
                            ? "OUTPUT_CREATED"
                            : "ITEM_VALIDATED";
            LogFrameStage(log, result.Frame, stage, code, result.Message);
            // LogFrameStage ignores results without a frame, so those are logged here with
            // "Sequence=" and the sequence number in the location column.
            if (result.Frame == null)
                log.Stage(
                    stage,
                    code,
                    string.Empty,
                    "Sequence=" + result.Sequence,
                    result.Message);
        }

        /// <summary>
        /// A non-empty LastError is shown as a separate warning; run results returned to the wizard
        /// do not depend on it.
        /// </summary>
        private static void ReportRunLog(Document document, BatchPlotRunLog runLog)
        {
            if (document == null || runLog == null)
                return;
            if (!string.IsNullOrEmpty(runLog.Path))
                document.Editor.WriteMessage("\n详细日志: " + runLog.Path);
            if (!string.IsNullOrEmpty(runLog.LastError))
                document.Editor.WriteMessage("\n警告：运行日志写入失败；打印错误和结果不受影响。" + runLog.LastError);
        }

        private static string FailureCode(Exception exception)
        {
            // A TimeoutException maps to WORKER_TIMEOUT whatever its message; any other exception
            // is classified by its message keywords.
            if (exception is TimeoutException) return "WORKER_TIMEOUT";
            return FailureCode(exception == null ? string.Empty : exception.Message, "TOP_LEVEL_EXCEPTION");
        }

        private static string FailureCode(string message, string defaultCode)
        {
            var text = message ?? string.Empty;
            // Checks run in a fixed order (timeout, exit code, cleanup), each in Chinese and
            // English without case, and the first match wins; a message that mentions both a
            // cleanup and a timeout returns WORKER_TIMEOUT.
            if (text.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) return "WORKER_TIMEOUT";
            if (text.IndexOf("退出码", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("exit code", StringComparison.OrdinalIgnoreCase) >= 0) return "WORKER_NONZERO_EXIT";
            if (text.IndexOf("清理", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("cleanup", StringComparison.OrdinalIgnoreCase) >= 0) return "CLEANUP_FAILED";
            return defaultCode;
        }

        /// <summary>
        /// Produces one of two policies: an interactive queue policy carrying the Windows queue
        /// name, or a PDF policy with the ".pdf" extension. Every other output kind throws.
        /// </summary>
        private static DocumentExportPolicy CreateOfficeExportPolicy(
            BatchPlotOutputSettings outputSettings)
        {
            if (outputSettings == null)
                throw new ArgumentNullException("outputSettings");
            if (outputSettings.DestinationKind ==
                BatchPlotDestinationKind.PrinterQueueInteractive)
                return new DocumentExportPolicy(
                    DocumentExportFormat.PrinterQueueInteractive,
                    outputSettings.WindowsPrinterQueue,
                    string.Empty);
            if (outputSettings.OutputKind == BatchPlotOutputKind.PdfFile &&
                PlotFileExtension.IsPdf(outputSettings.OutputExtension))
                return new DocumentExportPolicy(
                    DocumentExportFormat.Pdf,
                    string.Empty,
                    ".pdf");
            // File output always throws here; the message depends on whether the normalized
            // extension is ".fp", so the user sees which rule rejected the output.
            if (outputSettings.OutputKind == BatchPlotOutputKind.FileOutput)
            {
                string extension;
                if (!PlotFileExtension.TryNormalize(outputSettings.OutputExtension, out extension) ||
                    !string.Equals(extension, ".fp", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "当前Office仅支持PDF后台输出或pdfFactory交互提交；文件类型="
                        + outputSettings.OutputExtension);
                throw new InvalidOperationException(
                    "Office 文件输出不能伪装为交互队列提交；当前 PC3 未与唯一 Windows 队列精确匹配："
                    + outputSettings.DeviceName);
            }
            throw new InvalidOperationException("当前Office输出格式尚未配置。");
        }

        /// <summary>
        /// Keeps only plan members whose sequence is among the ready tasks and drops groups left
        /// empty, keeping each group's target, multi-sheet flag and the plan mode. Errors are
        /// emptied because callers have already checked the plan. For example, a group with members
        /// 1, 2 and 3 where only 2 is ready becomes a group holding member 2 at the same target.
        /// </summary>
        private static PdfOutputPlanResult FilterPlanForReadyTasks(
            PdfOutputPlanResult plan,
            IEnumerable<BatchPlotPreparedTask> readyTasks)
        {
            // Sequences are widened to long to match the type of the members' Sequence values used
            // in the Contains check.
            var ready = new HashSet<long>(
                (readyTasks ?? new BatchPlotPreparedTask[0])
                    .Where(x => x != null)
                    .Select(x => (long)x.Sequence));
            var groups = new List<PdfOutputPlanGroup>();
            foreach (var group in plan.Groups)
            {
                var members = group.Members
                    .Where(x => ready.Contains(x.Sequence))
                    .ToList();
                if (members.Count > 0)
                    groups.Add(new PdfOutputPlanGroup(
                        group.TargetPath,
                        group.RequiresMultiSheet,
                        members));
            }
            return new PdfOutputPlanResult(
                plan.Mode,
                groups,
                new List<PdfOutputPlanError>());
        }

        // ── Template plot settings ─────────────────────────────────────

        private static PlotSettings CreateCurrentPlotTemplate(Database database)
        {
            // Finds the layout whose name matches the current layout without case and copies its
            // plot settings into a new PlotSettings of the same model type, which the caller owns
            // and disposes. The transaction only reads and is never committed; no matching layout
            // throws.
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var layoutDict = (DBDictionary)tr.GetObject(
                    database.LayoutDictionaryId, OpenMode.ForRead);
                var currentLayoutName = LayoutManager.Current.CurrentLayout;
                foreach (var entry in layoutDict)
                {
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    if (string.Equals(layout.LayoutName, currentLayoutName, StringComparison.OrdinalIgnoreCase))
                    {
                        var settings = new PlotSettings(layout.ModelType);
                        settings.CopyFrom(layout);
                        return settings;
                    }
                }
            }
            throw new InvalidOperationException("无法找到当前布局的打印设置。");
        }
    }
}
