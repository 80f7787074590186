/*
 * Plots drawing frames through AutoCAD's publish engine, either to a file or to a Windows printer
 * queue. File output goes through Plot, which picks an extension and hands a temporary path to
 * PlotTemporary; that opens the drawing read-only and calls PlotCore for a one-page engine run.
 * Printer output has two routes: a QueueFileSession keeps one drawing open and runs PlotCore once
 * per submitted frame, while SubmitBatch prepares a page per task, groups consecutive compatible
 * pages and sends each group as one multi-page document, confirmed by a spooler receipt monitor.
 * Each route waits for AutoCAD to report NotPlotting, swaps
 * HostApplicationServices.WorkingDatabase and restores it, and ends engine stages in reverse
 * order. Telemetry callbacks may be null, in which case Emit does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Serves both the per-drawing queue session route (Open, SubmitToPrinter) and the grouped
    /// batch route (SubmitBatch), plus the file route through Plot. Output settings and session
    /// options are fixed at construction and read by every later call, including the nested helper
    /// classes through their owner reference.
    /// </summary>
    public sealed class AutoCadPdfPlotter :
        IBatchPlotQueueFileSessionFactory,
        IBatchPlotQueueBatchSubmitter
    {
        /// <summary>
        /// Passed to PlotStateWaitBarrier.WaitUntilReady as the limit for each idle wait, and also
        /// reported as the elapsed time in the idle-warning telemetry instead of a measured value.
        /// </summary>
        private const int PlotStateWaitTimeoutMilliseconds = 15000;
        /// <summary>
        /// Interval handed to the barrier together with Thread.Sleep for polling the process plot
        /// state.
        /// </summary>
        private const int PlotStatePollMilliseconds = 50;
        /// <summary>
        /// Limit for monitor.WaitForReceipt on both the batch route and the session route.
        /// </summary>
        private static readonly TimeSpan QueueReceiptTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Built field by field in the constructor from the caller's object, so later edits to the
        /// caller's instance do not reach this plotter.
        /// </summary>
        private readonly BatchPlotOutputSettings _outputSettings;
        /// <summary>
        /// Holds the result of Clone() on the caller's options; paper unit, scale, origin and
        /// copies are all read from here at plot time.
        /// </summary>
        private readonly BatchPlotSessionOptions _sessionOptions;

        public AutoCadPdfPlotter(BatchPlotOutputSettings outputSettings)
            : this(outputSettings, new BatchPlotSessionOptions())
        {
        }

        /// <summary>
        /// Fails construction when the options report any problem for the configured destination
        /// kind, except the output-directory prompt, which is filtered out below.
        /// </summary>
        public AutoCadPdfPlotter(
            BatchPlotOutputSettings outputSettings,
            BatchPlotSessionOptions sessionOptions)
        {
            if (outputSettings == null)
            {
                throw new ArgumentNullException("outputSettings");
            }
            _outputSettings = new BatchPlotOutputSettings
            {
                DeviceName = outputSettings.DeviceName,
                CanonicalMediaName = outputSettings.CanonicalMediaName,
                ColorDependentStyleSheetName = outputSettings.ColorDependentStyleSheetName,
                OutputKind = outputSettings.OutputKind,
                OutputExtension = outputSettings.OutputExtension,
                DestinationKind = outputSettings.DestinationKind,
                WindowsPrinterQueue = outputSettings.WindowsPrinterQueue
            };
            // The null check comes before Clone and Validate so a null argument yields
            // ArgumentNullException rather than a null reference failure.
            _sessionOptions = (sessionOptions ?? throw new ArgumentNullException("sessionOptions")).Clone();
            var problems = _sessionOptions.Validate(_outputSettings.DestinationKind);
            string combined = string.Empty;
            // Problems are joined in the order Validate returns them; an empty list leaves
            // combined empty and construction succeeds.
            foreach (string problem in problems)
            {
                // That one message is excluded from the combined error, so a missing output
                // directory alone never fails construction.
                if (problem != "请选择输出目录。")
                {
                    // With problems "A" and "B" the joined message is "A | B"; the first problem
                    // starts the string without a separator.
                    combined = combined.Length == 0
                        ? problem
                        : combined + " | " + problem;
                }
            }
            if (combined.Length > 0)
            {
                throw new ArgumentException(combined, "sessionOptions");
            }
        }

        /// <summary>
        /// File route: resolves the extension, then lets BatchPlotAtomicPdfOutput.Write drive
        /// PlotTemporary with the temporary path it chooses. The frame itself is only checked later
        /// inside PlotCore.
        /// </summary>
        public void Plot(BatchPlotFrame frame, string outputPath)
        {
            string extension;
            // A normalized extension from the settings wins; only when normalization fails does
            // the output kind decide between the PDF default and an error.
            if (!PlotFileExtension.TryNormalize(_outputSettings.OutputExtension, out extension))
            {
                if (_outputSettings.OutputKind == BatchPlotOutputKind.PdfFile)
                {
                    extension = ".pdf";
                }
                else
                {
                    throw new InvalidOperationException(
                        "Generic file output is missing its verified extension.");
                }
            }

            // The lambda captures frame, so each call plots exactly the frame passed to Plot into
            // whatever temporary path Write supplies.
            BatchPlotAtomicPdfOutput.Write(
                outputPath,
                extension,
                temporaryPath => PlotTemporary(frame, temporaryPath));
        }

        /// <summary>
        /// One-shot queue submission: opens a session for the frame's drawing, submits that single
        /// frame and closes the database through the using block. Receipt and unsafe status from
        /// the session are discarded here.
        /// </summary>
        public void SubmitToPrinter(BatchPlotFrame frame)
        {
            // Both a PrinterQueueInteractive destination and a non-empty queue name are required
            // before any drawing is opened.
            if (_outputSettings.DestinationKind !=
                    BatchPlotDestinationKind.PrinterQueueInteractive ||
                string.IsNullOrEmpty(_outputSettings.WindowsPrinterQueue))
            {
                throw new InvalidOperationException(
                    "Interactive printer queue route is not configured.");
            }

            // Open repeats the same route check, so the check here only fails earlier, before the
            // session is constructed.
            using (var session = Open(frame, null))
            {
                session.Submit(frame);
            }
        }

        /// <summary>
        /// Returns a session that already holds the first frame's drawing open read-only; the
        /// caller owns it and must dispose it to close the database. The route and null checks run
        /// before any database is opened.
        /// </summary>
        public IBatchPlotQueueFileSession Open(
            BatchPlotFrame firstFrame,
            Action<BatchPlotQueueTelemetry> telemetry)
        {
            if (_outputSettings.DestinationKind !=
                    BatchPlotDestinationKind.PrinterQueueInteractive ||
                string.IsNullOrEmpty(_outputSettings.WindowsPrinterQueue))
            {
                throw new InvalidOperationException(
                    "Interactive printer queue route is not configured.");
            }
            if (firstFrame == null)
            {
                throw new ArgumentNullException("firstFrame");
            }
            // The session constructor opens the database, so a failed open surfaces from this call
            // rather than from Submit.
            return new QueueFileSession(this, firstFrame, telemetry);
        }

        /// <summary>
        /// Batch route in two phases. The first prepares a QueueBatchPage per task; a non-fatal
        /// preparation failure becomes that task's result and the loop continues. The second groups
        /// consecutive pages with equal compatibility keys and submits each group as one document.
        /// Results hold preparation failures first, then group results in group order.
        /// </summary>
        public BatchPlotBatchResult SubmitBatch(
            IList<BatchPlotPreparedTask> tasks,
            Action<BatchPlotQueueTelemetry> telemetry,
            Action<int, int, string> reportProgress)
        {
            if (_outputSettings.DestinationKind !=
                    BatchPlotDestinationKind.PrinterQueueInteractive ||
                string.IsNullOrEmpty(_outputSettings.WindowsPrinterQueue))
            {
                throw new InvalidOperationException(
                    "Interactive printer queue route is not configured.");
            }
            if (tasks == null)
            {
                throw new ArgumentNullException("tasks");
            }

            // Copies are validated once here and reused for every group, so an invalid copy count
            // fails the whole call before any drawing is opened.
            int frozenCopies = BatchPlotQueueCopies.RequireValid(
                _sessionOptions.Copies);
            var results = new List<BatchPlotTaskResult>();
            var pages = new List<QueueBatchPage>();
            // Shared across all tasks of this call, so several tasks on the same drawing borrow
            // one open database and one transaction.
            var drawingContexts = new QueueBatchDrawingContexts();
            try
            {
                for (int i = 0; i < tasks.Count; i++)
                {
                    BatchPlotPreparedTask task = tasks[i];
                    var timer = Stopwatch.StartNew();
                    // ItemStarted is emitted even for a null task, with a null frame, so every
                    // list entry produces telemetry.
                    Emit(
                        telemetry,
                        task == null ? null : task.Frame,
                        "ItemStarted",
                        "CAD_ITEM_STARTED",
                        0,
                        string.Empty);
                    try
                    {
                        // A null task or a task without a frame is turned into a PagePrepareFailed
                        // result through the catch below rather than aborting the batch.
                        if (task == null || task.Frame == null)
                        {
                            throw new InvalidOperationException(
                                "Queue task is missing its frame.");
                        }
                        // Create throws on any preparation problem; a page is added only when
                        // fully prepared, so every entry in pages has settings, PlotInfo and a
                        // compatibility key.
                        pages.Add(QueueBatchPage.Create(
                            this,
                            task,
                            telemetry,
                            drawingContexts));
                        Emit(
                            telemetry,
                            task.Frame,
                            "PagePrepared",
                            "CAD_PAGE_PREPARED",
                            timer.ElapsedMilliseconds,
                            string.Empty);
                    }
                    catch (Exception exception)
                    {
                        // Fatal exceptions leave the loop at once; the finally block still
                        // disposes the pages and drawing contexts prepared so far.
                        if (IsFatal(exception))
                        {
                            throw;
                        }
                        // FailedQueueResult maps a BatchPlotSkipException to Skipped and anything
                        // else to Failed, with the message prefixed by "PagePrepareFailed: ".
                        results.Add(FailedQueueResult(
                            task,
                            "PagePrepareFailed",
                            exception));
                        Emit(
                            telemetry,
                            task == null ? null : task.Frame,
                            "PagePrepareFailed",
                            "CAD_PAGE_PREPARE_FAILED",
                            timer.ElapsedMilliseconds,
                            exception.Message);
                    }
                }

                // When every task failed preparation, only those failure results are returned; the
                // finally block still closes any drawings opened during preparation.
                if (pages.Count == 0)
                {
                    return new BatchPlotBatchResult(results);
                }
                // Only adjacent pages are grouped. Keys A, A, B, A give three groups, [A, A], [B]
                // and [A], so three separate queue documents; comparison ignores case.
                int index = 0;
                while (index < pages.Count)
                {
                    var group = new List<QueueBatchPage>();
                    string key = pages[index].CompatibilityKey;
                    // The inner loop always takes at least the page at index, since its key equals
                    // itself, so index advances on every outer pass and the loop ends.
                    while (index < pages.Count &&
                        string.Equals(
                            pages[index].CompatibilityKey,
                            key,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        group.Add(pages[index]);
                        index++;
                    }

                    // Each group adds one result per page to results, and a non-fatal group
                    // failure stays inside that group, so later groups are still submitted.
                    SubmitPreparedGroup(
                        group,
                        frozenCopies,
                        results,
                        telemetry,
                        reportProgress);
                }
                return new BatchPlotBatchResult(results);
            }
            finally
            {
                // Pages are released before the drawing contexts, since their settings were made
                // from layouts read through those contexts' transactions. Pages already disposed
                // by SubmitPreparedGroup find Settings null and only clear fields again.
                DisposePreparedPages(pages, telemetry);
                drawingContexts.Dispose(telemetry);
            }
        }

        /// <summary>
        /// Disposes pages last-to-first. Non-fatal errors are only reported as telemetry; every
        /// page is attempted, and the first fatal exception is rethrown after the loop.
        /// </summary>
        private static void DisposePreparedPages(
            IList<QueueBatchPage> pages,
            Action<BatchPlotQueueTelemetry> telemetry)
        {
            Exception first = null;
            for (int i = pages.Count - 1; i >= 0; i--)
            {
                try
                {
                    pages[i].Dispose();
                }
                catch (Exception exception)
                {
                    Emit(
                        telemetry,
                        pages[i].Task.Frame,
                        "BatchSafetyCleanupFailed",
                        "CAD_BATCH_SAFETY_CLEANUP_FAILED",
                        0,
                        exception.Message);
                    if (IsFatal(exception) && first == null)
                    {
                        first = exception;
                    }
                }
            }
            if (first != null)
            {
                throw first;
            }
        }

        /// <summary>
        /// Submits one compatible group: waits for AutoCAD to be idle, starts a spooler receipt
        /// monitor on the queue, runs the multi-page engine, waits for the receipt, then disposes
        /// the monitor and pages. Non-fatal failures are collected into one failure that every page
        /// of the group reports, while fatal ones propagate.
        /// </summary>
        private void SubmitPreparedGroup(
            IList<QueueBatchPage> pages,
            int frozenCopies,
            IList<BatchPlotTaskResult> results,
            Action<BatchPlotQueueTelemetry> telemetry,
            Action<int, int, string> reportProgress)
        {
            // Holds the first non-fatal error from the main block or from cleanup; later cleanup
            // errors are only reported as telemetry.
            Exception failure = null;
            PrinterQueueJobEvidence receipt = null;
            ICadPrinterQueueReceiptMonitor monitor = null;
            // The first page stands in for the whole group in monitor start, idle waits and
            // group-level telemetry.
            BatchPlotFrame firstFrame = pages[0].Task.Frame;
            try
            {
                // The idle wait comes before the monitor is started, so a timeout here fails the
                // group without a monitor to dispose.
                WaitForPlotState(
                    "BeforePlot",
                    telemetry,
                    firstFrame);
                // Started before the engine submits, keyed by the queue name and the first page's
                // drawing path.
                monitor = WinSpoolCadPrinterQueueReceiptMonitor.Start(
                    _outputSettings.WindowsPrinterQueue,
                    firstFrame.DrawingPath);
                Emit(
                    telemetry,
                    firstFrame,
                    "QueueMonitorReady",
                    "CAD_QUEUE_MONITOR_READY",
                    0,
                    _outputSettings.WindowsPrinterQueue);
                // Pairs the engine run with an AfterPlotDispose idle wait handed to the barrier as
                // its final step.
                PlotStateWaitBarrier.RunWithFinalWait(
                    () => RunQueueBatchEngine(
                        pages,
                        frozenCopies,
                        telemetry,
                        reportProgress),
                    () => WaitForPlotState(
                        "AfterPlotDispose",
                        telemetry,
                        firstFrame));
                // Reached only after the engine run returns; the receipt's JobId is later copied
                // into every page's success message.
                receipt = monitor.WaitForReceipt(QueueReceiptTimeout);
                Emit(
                    telemetry,
                    firstFrame,
                    "QueueReceipt",
                    "CAD_QUEUE_RECEIPT_CONFIRMED",
                    0,
                    "JobId=" + receipt.JobId.ToString());
            }
            catch (Exception exception)
            {
                if (IsFatal(exception))
                {
                    throw;
                }
                failure = exception;
            }
            finally
            {
                // A monitor disposal error becomes the group failure only when nothing failed
                // earlier, so an otherwise confirmed submission still yields failure results for
                // every page.
                if (monitor != null)
                {
                    try
                    {
                        monitor.Dispose();
                    }
                    catch (Exception exception)
                    {
                        if (IsFatal(exception))
                        {
                            throw;
                        }
                        if (failure == null)
                        {
                            failure = exception;
                        }
                        Emit(
                            telemetry,
                            firstFrame,
                            "QueueMonitorCleanupFailed",
                            "CAD_QUEUE_MONITOR_CLEANUP_FAILED",
                            0,
                            exception.Message);
                    }
                }
                // Pages are disposed here in reverse order; SubmitBatch's finally disposes them
                // again, which only clears already-null fields.
                for (int i = pages.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        pages[i].Dispose();
                    }
                    catch (Exception exception)
                    {
                        if (IsFatal(exception))
                        {
                            throw;
                        }
                        if (failure == null)
                        {
                            failure = exception;
                        }
                        Emit(
                            telemetry,
                            pages[i].Task.Frame,
                            "BatchCleanupFailed",
                            "CAD_BATCH_CLEANUP_FAILED",
                            0,
                            exception.Message);
                    }
                }
            }

            // Only failures from the engine protocol carry a page index; any other failure, such
            // as a monitor start or receipt timeout, leaves submission null and the index at -1.
            var submission = failure as QueueBatchSubmissionException;
            for (int index = 0; index < pages.Count; index++)
            {
                QueueBatchPage page = pages[index];
                // With no failure, every page in the group gets a success result carrying the same
                // queue job id and the group's page count.
                if (failure == null)
                {
                    // For a three-page group on queue Q with job 42 the message reads "Queue=Q;
                    // Completion=SubmittedToPrinter; BatchPages=3; QueueJobId=42".
                    var result = new BatchPlotTaskResult
                    {
                        Frame = page.Task.Frame,
                        Sequence = page.Task.Sequence,
                        OutputPath = String.Empty,
                        Status = BatchPlotTaskStatus.Success,
                        CompletionKind = BatchPlotCompletionKind.SubmittedToPrinter,
                        Message = "Queue=" + _outputSettings.WindowsPrinterQueue +
                            "; Completion=SubmittedToPrinter" +
                            "; BatchPages=" + pages.Count.ToString() +
                            "; QueueJobId=" + receipt.JobId.ToString()
                    };
                    results.Add(result);
                    Emit(
                        telemetry,
                        page.Task.Frame,
                        "QueueConfirmed",
                        "QUEUE_CONFIRMED",
                        0,
                        result.Message);
                }
                else
                {
                    int failedIndex = submission == null
                        ? -1
                        : submission.PageIndex;
                    // The disposition string becomes both the result code and, through the
                    // NotAttempted test, the telemetry code; any disposition other than
                    // "NotAttempted" is reported as a partial submission with unknown outcome.
                    string disposition = BatchPlotQueueFailureDisposition.ForPage(
                        index,
                        failedIndex);
                    bool notAttempted = disposition == "NotAttempted";
                    BatchPlotTaskResult failedResult = FailedQueueResult(
                        page.Task,
                        disposition,
                        failure);
                    results.Add(failedResult);
                    Emit(
                        telemetry,
                        page.Task.Frame,
                        "BatchAborted",
                        notAttempted
                            ? "CAD_BATCH_PAGE_NOT_ATTEMPTED"
                            : "CAD_BATCH_PARTIAL_SUBMISSION_UNKNOWN",
                        0,
                        failedResult.Message);
                }
            }
        }

        /// <summary>
        /// Builds a non-success result with an empty output path and no completion kind. The
        /// message is "code: exception message", for example "PagePrepareFailed: Queue task is
        /// missing its frame."
        /// </summary>
        private static BatchPlotTaskResult FailedQueueResult(
            BatchPlotPreparedTask task,
            string code,
            Exception exception)
        {
            return new BatchPlotTaskResult
            {
                Frame = task == null ? null : task.Frame,
                Sequence = task == null ? Int32.MaxValue : task.Sequence,
                OutputPath = String.Empty,
                Status = exception is BatchPlotSkipException
                    ? BatchPlotTaskStatus.Skipped
                    : BatchPlotTaskStatus.Failed,
                CompletionKind = BatchPlotCompletionKind.None,
                Message = code + ": " + (exception == null
                    ? string.Empty
                    : exception.Message)
            };
        }

        /// <summary>
        /// Opens the drawing read-only just for this plot and closes it when PlotCore returns.
        /// Passes no telemetry, a strict post-plot idle wait and xref resolution, so an idle
        /// timeout after the plot fails the file write.
        /// </summary>
        private void PlotTemporary(BatchPlotFrame frame, string outputPath)
        {
            var timer = Stopwatch.StartNew();
            using (Database database = AutoCadReadOnlyDatabaseOpener.Open(
                frame.DrawingPath))
            {
                // telemetry is null here, so Emit returns without reporting this database-open
                // event.
                Emit(
                    null,
                    frame,
                    "DatabaseOpen",
                    "CAD_DATABASE_OPEN",
                    timer.ElapsedMilliseconds,
                    string.Empty);
                PlotCore(
                    frame,
                    true,
                    outputPath,
                    database,
                    null,
                    false,
                    true);
            }
        }

        /// <summary>
        /// Configures an override copy of the frame's layout and plots one page. Returns an empty
        /// string normally, or the timeout message when the post-plot idle wait timed out after a
        /// successful plot and tolerateAfterIdleTimeout is true. The working database is switched
        /// to database for the whole run and restored in the finally block.
        /// </summary>
        private string PlotCore(
            BatchPlotFrame frame,
            bool plotToFile,
            string outputPath,
            Database database,
            Action<BatchPlotQueueTelemetry> telemetry,
            bool tolerateAfterIdleTimeout,
            bool resolveXrefs)
        {
            // Checks happen before the idle wait, so a disabled frame fails without waiting on
            // AutoCAD.
            frame.Validate();
            if (!frame.Print)
            {
                throw new InvalidOperationException(
                    "The plot plan row has not been explicitly enabled.");
            }
            // This idle wait runs before the working database is changed, so a timeout leaves it
            // untouched.
            WaitForPlotState("BeforePlot", telemetry, frame);
            Database oldDatabase = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = database;
                // The session route passes true only until its first plot returns, so a reused
                // database does not resolve xrefs again.
                if (resolveXrefs)
                {
                    AutoCadReadOnlyDatabaseOpener.ResolveXrefsForPlot(
                        database,
                        frame.DrawingPath);
                }
                using (Transaction transaction =
                    database.TransactionManager.StartTransaction())
                {
                    var lookupTimer = Stopwatch.StartNew();
                    // FindLayout returns ObjectId.Null when no layout name matches
                    // case-insensitively, which is turned into an error below.
                    ObjectId id = FindLayout(
                        database,
                        transaction,
                        frame.SpaceName);
                    Emit(
                        telemetry,
                        frame,
                        "LayoutLookup",
                        "CAD_LAYOUT_LOOKUP",
                        lookupTimer.ElapsedMilliseconds,
                        frame.SpaceName);
                    if (id.IsNull)
                    {
                        throw new InvalidOperationException(
                            "The planned layout no longer exists: " +
                            frame.SpaceName);
                    }
                    // The layout is only read; all changes go into the separate PlotSettings
                    // below, which become the override in PlotInfo.
                    Layout layout = (Layout)transaction.GetObject(
                        id,
                        OpenMode.ForRead);
                    // PlotSettings are created for the layout's model or paper space and start as
                    // a copy of the layout's settings; the using block disposes them after the
                    // plot.
                    using (PlotSettings settings = new PlotSettings(
                        layout.ModelType))
                    {
                        settings.CopyFrom(layout);
                        var environmentTimer = Stopwatch.StartNew();
                        PlotConfigurationResolution resolution;
                        // The finally block reports how long resolution took even when Resolve
                        // throws.
                        try
                        {
                            resolution = new AutoCadPlotEnvironmentAdapter(
                                    database,
                                    settings)
                                .Resolve(_outputSettings);
                        }
                        finally
                        {
                            Emit(
                                telemetry,
                                frame,
                                "EnvironmentResolve",
                                "CAD_ENVIRONMENT_RESOLVE",
                                environmentTimer.ElapsedMilliseconds,
                                string.Empty);
                        }
                        // Resolution error codes the failure policy marks as execution skips
                        // become BatchPlotSkipException; every other code becomes an
                        // InvalidOperationException carrying the code and message.
                        if (!resolution.IsSuccess)
                        {
                            if (BatchPlotConfigurationFailurePolicy.IsExecutionSkip(
                                    resolution.ErrorCode))
                            {
                                throw new BatchPlotSkipException(
                                    resolution.Message);
                            }
                            throw new InvalidOperationException(
                                "打印配置已失效 [" +
                                resolution.ErrorCode.ToString() +
                                "]: " + resolution.Message);
                        }
                        ResolvedPlotConfiguration resolved =
                            resolution.Configuration;
                        // The resolved destination must still match the configured kind and queue,
                        // compared case-insensitively; any mismatch skips the frame rather than
                        // failing it.
                        if (resolved.DestinationKind !=
                                _outputSettings.DestinationKind ||
                            !string.Equals(
                                resolved.WindowsPrinterQueue,
                                _outputSettings.WindowsPrinterQueue,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            throw new BatchPlotSkipException(
                                "The verified output destination changed before execution.");
                        }

                        PlotSettingsValidator validator =
                            PlotSettingsValidator.Current;
                        // Device and media are set first, then the validator's lists are
                        // refreshed, then the style sheet is applied, all as one timed stage.
                        RunPlotStage(
                            "SetPlotConfiguration",
                            () =>
                            {
                                validator.SetPlotConfigurationName(
                                    settings,
                                    resolved.DeviceName,
                                    resolved.CanonicalMediaName);
                                validator.RefreshLists(settings);
                                validator.SetCurrentStyleSheet(
                                    settings,
                                    resolved.StyleSheetName);
                            },
                            telemetry,
                            frame);
                        // The window is the frame's extents, from (MinX, MinY) to (MaxX, MaxY),
                        // set before the plot type is switched to Window.
                        RunPlotStage(
                            "SetPlotWindowArea",
                            () => validator.SetPlotWindowArea(
                                settings,
                                new Extents2d(
                                    frame.MinX,
                                    frame.MinY,
                                    frame.MaxX,
                                    frame.MaxY)),
                            telemetry,
                            frame);
                        RunPlotStage(
                            "SetPlotTypeWindow",
                            () => validator.SetPlotType(
                                settings,
                                PlotType.Window),
                            telemetry,
                            frame);
                        // Any paper unit other than Inches plots in millimetres.
                        validator.SetPlotPaperUnits(
                            settings,
                            _sessionOptions.PaperUnit ==
                                BatchPlotPaperUnit.Inches
                                ? PlotPaperUnit.Inches
                                : PlotPaperUnit.Millimeters);
                        // Fit uses the standard scale-to-fit; any other mode turns standard scale
                        // off and applies the numerator and denominator from the options as a
                        // custom scale.
                        if (_sessionOptions.ScaleMode ==
                            BatchPlotScaleMode.Fit)
                        {
                            validator.SetUseStandardScale(settings, true);
                            validator.SetStdScaleType(
                                settings,
                                StdScaleType.ScaleToFit);
                        }
                        else
                        {
                            validator.SetUseStandardScale(settings, false);
                            validator.SetCustomPrintScale(
                                settings,
                                new CustomScale(
                                    _sessionOptions.ScaleNumerator,
                                    _sessionOptions.ScaleDenominator));
                        }
                        // The resolver decides from the options and the frame's extents whether
                        // the plot is centred or placed at an explicit origin; the origin is set
                        // only in the non-centred case.
                        BatchPlotResolvedOrigin origin =
                            BatchPlotPlotOriginResolver.Resolve(
                                _sessionOptions,
                                frame.MinX,
                                frame.MinY,
                                frame.MaxX,
                                frame.MaxY);
                        validator.SetPlotCentered(settings, origin.Centered);
                        if (!origin.Centered)
                        {
                            validator.SetPlotOrigin(
                                settings,
                                new Point2d(origin.X, origin.Y));
                        }

                        var plotInfo = new PlotInfo
                        {
                            Layout = id,
                            OverrideSettings = settings
                        };
                        // Media matching is enabled and validation runs as a timed stage, so a
                        // validation error is reported with the ValidatePlotInfo stage name.
                        var infoValidator = new PlotInfoValidator
                        {
                            MediaMatchingPolicy = MatchingPolicy.MatchEnabled
                        };
                        RunPlotStage(
                            "ValidatePlotInfo",
                            () => infoValidator.Validate(plotInfo),
                            telemetry,
                            frame);

                        // Only the file route needs the target directory; it is created from the
                        // full path of outputPath before the engine starts.
                        if (plotToFile)
                        {
                            Directory.CreateDirectory(
                                Path.GetDirectoryName(
                                    Path.GetFullPath(outputPath)));
                        }
                        string warning = string.Empty;
                        // Records whether the engine run failed, which decides below how an idle
                        // timeout after the plot is treated.
                        Exception firstError = null;
                        try
                        {
                            // Engine and progress dialog are disposed before the finally block
                            // below waits for AutoCAD to report NotPlotting again.
                            using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                            using (PlotProgressDialog progress =
                                new PlotProgressDialog(false, 1, true))
                            {
                                // Copies come from BatchPlotEngineCopies.Resolve for the current
                                // route, based on the session options.
                                RunPlotEngine(
                                    engine,
                                    progress,
                                    plotInfo,
                                    frame,
                                    plotToFile,
                                    outputPath,
                                    BatchPlotEngineCopies.Resolve(
                                        plotToFile,
                                        _sessionOptions.Copies),
                                    telemetry);
                            }
                        }
                        catch (Exception exception)
                        {
                            firstError = exception;
                            throw;
                        }
                        finally
                        {
                            try
                            {
                                WaitForPlotState(
                                    "AfterPlotDispose",
                                    telemetry,
                                    frame);
                            }
                            catch (TimeoutException exception)
                            {
                                // After a failed plot, an idle timeout is only reported so the
                                // original exception still propagates. After a successful plot it
                                // becomes the returned warning when tolerated, and otherwise
                                // propagates as the TimeoutException.
                                if (firstError != null)
                                {
                                    Emit(
                                        telemetry,
                                        frame,
                                        "AfterPlotCleanupWarning",
                                        "CAD_PLOT_IDLE_WARNING",
                                        PlotStateWaitTimeoutMilliseconds,
                                        exception.Message);
                                }
                                else if (tolerateAfterIdleTimeout)
                                {
                                    warning = exception.Message;
                                    Emit(
                                        telemetry,
                                        frame,
                                        "AfterPlotIdleWarning",
                                        "CAD_PLOT_IDLE_WARNING",
                                        PlotStateWaitTimeoutMilliseconds,
                                        warning);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        // Reached only when the plot succeeded and any idle timeout was tolerated;
                        // otherwise the using block disposes the transaction without a commit.
                        transaction.Commit();
                        return warning;
                    }
                }
            }
            finally
            {
                // Restored on every path, including failures in xref resolution or layout lookup.
                HostApplicationServices.WorkingDatabase = oldDatabase;
            }
        }

        /// <summary>
        /// Sends every page of a group as one document: one engine, one progress dialog sized to
        /// the page count, one BeginDocument with the first page's PlotInfo and drawing name, then
        /// a BeginPage/EndPage pair per page. Any non-fatal error is rethrown as
        /// QueueBatchSubmissionException with the index of the page in progress.
        /// </summary>
        private static void RunQueueBatchEngine(
            IList<QueueBatchPage> pages,
            int frozenCopies,
            Action<BatchPlotQueueTelemetry> telemetry,
            Action<int, int, string> reportProgress)
        {
            Database oldDatabase = HostApplicationServices.WorkingDatabase;
            QueueBatchPage first = pages[0];
            try
            {
                using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                using (PlotProgressDialog progress =
                    new PlotProgressDialog(false, pages.Count, true))
                {
                    progress.set_PlotMsgString(
                        PlotMessageIndex.DialogTitle,
                        "道路工具批量打印");
                    // Each flag is set after its begin stage succeeds and cleared by its end
                    // stage, so the finally block ends only stages still open, innermost first.
                    bool documentBegun = false;
                    bool planBegun = false;
                    bool senderBegun = false;
                    bool pageBegun = false;
                    bool graphicsBegun = false;
                    Exception publicFailure = null;
                    Exception cleanupFailure = null;
                    BatchPlotFrame telemetryFrame = first.Task.Frame;
                    // Stays -1 if a failure happens before the page loop. During page i it is i,
                    // and after the loop it keeps the last index: with 3 pages, an EndDocument
                    // failure reports 2.
                    int failedPageIndex = -1;
                    try
                    {
                        RunPlotStage(
                            "ProgressBeginPlot",
                            progress.OnBeginPlot,
                            telemetry,
                            telemetryFrame);
                        documentBegun = true;
                        progress.IsVisible = true;
                        RunPlotStage(
                            "BeginPlot",
                            () => engine.BeginPlot(progress, null),
                            telemetry,
                            telemetryFrame);
                        planBegun = true;
                        // BeginDocument runs with the first page's database as the working
                        // database.
                        HostApplicationServices.WorkingDatabase =
                            first.Database;
                        // Copies are the frozen value and plot-to-file is false with no file name,
                        // so the document goes to the device in the first page's PlotInfo.
                        RunPlotStage(
                            "BeginDocument",
                            () => engine.BeginDocument(
                                first.PlotInfo,
                                Path.GetFileName(first.Task.Frame.DrawingPath),
                                null,
                                frozenCopies,
                                false,
                                null),
                            telemetry,
                            telemetryFrame);
                        senderBegun = true;
                        for (int index = 0; index < pages.Count; index++)
                        {
                            failedPageIndex = index;
                            QueueBatchPage page = pages[index];
                            telemetryFrame = page.Task.Frame;
                            // Each page switches the working database to the drawing it was
                            // prepared from, since one group can hold pages from one drawing with
                            // different frames.
                            HostApplicationServices.WorkingDatabase = page.Database;
                            if (reportProgress != null)
                            {
                                reportProgress(
                                    index,
                                    pages.Count,
                                    "Submitting queue page " +
                                    (index + 1).ToString() + " / " +
                                    pages.Count.ToString());
                            }
                            // Only the last page is flagged as final: with 3 pages the flag is
                            // true at index 2 only.
                            RunPlotStage(
                                "BeginPage",
                                () => engine.BeginPage(
                                    new PlotPageInfo(),
                                    page.PlotInfo,
                                    index == pages.Count - 1,
                                    null),
                                telemetry,
                                telemetryFrame);
                            pageBegun = true;
                            RunPlotStage(
                                "BeginGenerateGraphics",
                                () => engine.BeginGenerateGraphics(null),
                                telemetry,
                                telemetryFrame);
                            graphicsBegun = true;
                            // EndStage clears the begun flag even when the end call throws, so the
                            // cleanup below does not repeat a failed end step.
                            EndStage(
                                "EndGenerateGraphics",
                                () => engine.EndGenerateGraphics(null),
                                ref graphicsBegun,
                                telemetry,
                                telemetryFrame);
                            EndStage(
                                "EndPage",
                                () => engine.EndPage(null),
                                ref pageBegun,
                                telemetry,
                                telemetryFrame);
                        }
                        // End stages run in the reverse order of their begin stages: document,
                        // then plot, then the progress dialog.
                        EndStage(
                            "EndDocument",
                            () => engine.EndDocument(null),
                            ref senderBegun,
                            telemetry,
                            telemetryFrame);
                        EndStage(
                            "EndPlot",
                            () => engine.EndPlot(null),
                            ref planBegun,
                            telemetry,
                            telemetryFrame);
                        EndStage(
                            "ProgressEndPlot",
                            progress.OnEndPlot,
                            ref documentBegun,
                            telemetry,
                            telemetryFrame);
                        // The final report passes count over count, for example 3 of 3, after all
                        // end stages have succeeded.
                        if (reportProgress != null)
                        {
                            reportProgress(
                                pages.Count,
                                pages.Count,
                                "Queue batch submitted: " +
                                pages.Count.ToString() + " pages");
                        }
                    }
                    catch (Exception exception)
                    {
                        publicFailure = exception;
                        // Fatal exceptions propagate unwrapped; only non-fatal ones gain the page
                        // index.
                        if (IsFatal(exception))
                        {
                            throw;
                        }
                        throw new QueueBatchSubmissionException(
                            failedPageIndex,
                            exception);
                    }
                    finally
                    {
                        // Cleanup ends any stage still flagged as begun, innermost first; each
                        // failure is recorded rather than thrown, so every remaining stage is
                        // still attempted.
                        TryCleanup(
                            "CleanupEndGenerateGraphics",
                            () => engine.EndGenerateGraphics(null),
                            ref graphicsBegun,
                            ref cleanupFailure,
                            telemetry,
                            telemetryFrame);
                        TryCleanup(
                            "CleanupEndPage",
                            () => engine.EndPage(null),
                            ref pageBegun,
                            ref cleanupFailure,
                            telemetry,
                            telemetryFrame);
                        TryCleanup(
                            "CleanupEndDocument",
                            () => engine.EndDocument(null),
                            ref senderBegun,
                            ref cleanupFailure,
                            telemetry,
                            telemetryFrame);
                        TryCleanup(
                            "CleanupEndPlot",
                            () => engine.EndPlot(null),
                            ref planBegun,
                            ref cleanupFailure,
                            telemetry,
                            telemetryFrame);
                        TryCleanup(
                            "CleanupProgressEndPlot",
                            progress.OnEndPlot,
                            ref documentBegun,
                            ref cleanupFailure,
                            telemetry,
                            telemetryFrame);
                        // A cleanup error is thrown only when the main block succeeded; otherwise
                        // the main failure propagates and cleanup errors are known only from
                        // telemetry.
                        if (publicFailure == null && cleanupFailure != null)
                        {
                            throw cleanupFailure;
                        }
                    }
                }
            }
            finally
            {
                // Restores the working database that was current before the first page switched
                // it.
                HostApplicationServices.WorkingDatabase = oldDatabase;
            }
        }

        /// <summary>
        /// Joins the fields that must match for two pages to share one document, separated by "\n":
        /// full drawing path, space name, device, media, style sheet, paper unit, scale mode, scale
        /// numerator, scale denominator and copies. The options are the same for all pages of one
        /// call, so in practice drawing, layout and resolved device settings decide the grouping;
        /// frame extents are not part of the key.
        /// </summary>
        private static string BuildCompatibilityKey(
            BatchPlotFrame frame,
            ResolvedPlotConfiguration resolved,
            BatchPlotSessionOptions options)
        {
            return Path.GetFullPath(frame.DrawingPath) + "\n" +
                (frame.SpaceName ?? String.Empty) + "\n" +
                resolved.DeviceName + "\n" +
                resolved.CanonicalMediaName + "\n" +
                resolved.StyleSheetName + "\n" +
                options.PaperUnit + "\n" +
                options.ScaleMode + "\n" +
                options.ScaleNumerator.ToString() +
                "\n" +
                options.ScaleDenominator.ToString() +
                "\n" +
                options.Copies.ToString();
        }

        /// <summary>
        /// Applies the same device, window, plot type, unit, scale and origin steps as PlotCore, to
        /// a batch page's own PlotSettings. The two sequences are kept separately, so a change to
        /// one has to be repeated in the other for both routes to plot alike.
        /// </summary>
        private static void ApplyQueueBatchSettings(
            PlotSettings settings,
            ResolvedPlotConfiguration resolved,
            BatchPlotFrame frame,
            BatchPlotSessionOptions options,
            Action<BatchPlotQueueTelemetry> telemetry)
        {
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            RunPlotStage(
                "SetPlotConfiguration",
                () =>
                {
                    validator.SetPlotConfigurationName(
                        settings,
                        resolved.DeviceName,
                        resolved.CanonicalMediaName);
                    validator.RefreshLists(settings);
                    validator.SetCurrentStyleSheet(
                        settings,
                        resolved.StyleSheetName);
                },
                telemetry,
                frame);
            RunPlotStage(
                "SetPlotWindowArea",
                () => validator.SetPlotWindowArea(
                    settings,
                    new Extents2d(
                        frame.MinX,
                        frame.MinY,
                        frame.MaxX,
                        frame.MaxY)),
                telemetry,
                frame);
            RunPlotStage(
                "SetPlotTypeWindow",
                () => validator.SetPlotType(settings, PlotType.Window),
                telemetry,
                frame);
            validator.SetPlotPaperUnits(
                settings,
                options.PaperUnit == BatchPlotPaperUnit.Inches
                    ? PlotPaperUnit.Inches
                    : PlotPaperUnit.Millimeters);
            // Fit selects standard scale-to-fit; any other mode uses the custom numerator and
            // denominator from the options.
            if (options.ScaleMode == BatchPlotScaleMode.Fit)
            {
                validator.SetUseStandardScale(settings, true);
                validator.SetStdScaleType(
                    settings,
                    StdScaleType.ScaleToFit);
            }
            else
            {
                validator.SetUseStandardScale(settings, false);
                validator.SetCustomPrintScale(
                    settings,
                    new CustomScale(
                        options.ScaleNumerator,
                        options.ScaleDenominator));
            }
            // Centring or an explicit origin is decided from the options and the frame's extents,
            // as in PlotCore.
            BatchPlotResolvedOrigin origin =
                BatchPlotPlotOriginResolver.Resolve(
                    options,
                    frame.MinX,
                    frame.MinY,
                    frame.MaxX,
                    frame.MaxY);
            validator.SetPlotCentered(settings, origin.Centered);
            if (!origin.Centered)
            {
                validator.SetPlotOrigin(
                    settings,
                    new Point2d(origin.X, origin.Y));
            }
        }

        /// <summary>
        /// Exceptions in this list are never turned into task results or collected failures; every
        /// catch that checks it rethrows them, so cancellation and runtime failures abort the whole
        /// call.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            return exception is OperationCanceledException ||
                exception is ThreadAbortException ||
                exception is OutOfMemoryException ||
                exception is StackOverflowException ||
                exception is AccessViolationException ||
                exception is AppDomainUnloadedException ||
                exception is BadImageFormatException ||
                exception is CannotUnloadAppDomainException;
        }

        /// <summary>
        /// Drives one single-page document through the engine's nested stages, passing outputPath
        /// only on the file route. Uses the same begun-flag, reverse-order cleanup scheme as
        /// RunQueueBatchEngine, but rethrows failures unwrapped.
        /// </summary>
        private static void RunPlotEngine(
            PlotEngine engine,
            PlotProgressDialog progress,
            PlotInfo plotInfo,
            BatchPlotFrame frame,
            bool plotToFile,
            string outputPath,
            int copies,
            Action<BatchPlotQueueTelemetry> telemetry)
        {
            progress.set_PlotMsgString(
                PlotMessageIndex.DialogTitle,
                "道路工具批量打印");
            bool documentBegun = false;
            bool planBegun = false;
            bool senderBegun = false;
            bool pageBegun = false;
            bool graphicsBegun = false;
            Exception publicFailure = null;
            Exception cleanupFailure = null;
            try
            {
                RunPlotStage(
                    "ProgressBeginPlot",
                    progress.OnBeginPlot,
                    telemetry,
                    frame);
                documentBegun = true;
                progress.IsVisible = true;
                RunPlotStage(
                    "BeginPlot",
                    () => engine.BeginPlot(progress, null),
                    telemetry,
                    frame);
                planBegun = true;
                // On the file route the document is plotted to outputPath; otherwise the file name
                // argument is null.
                RunPlotStage(
                    "BeginDocument",
                    () => engine.BeginDocument(
                        plotInfo,
                        Path.GetFileName(frame.DrawingPath),
                        null,
                        copies,
                        plotToFile,
                        plotToFile ? outputPath : null),
                    telemetry,
                    frame);
                senderBegun = true;

                var pageInfo = new PlotPageInfo();
                // The single page is always flagged as the last page of the document.
                RunPlotStage(
                    "BeginPage",
                    () => engine.BeginPage(pageInfo, plotInfo, true, null),
                    telemetry,
                    frame);
                pageBegun = true;
                RunPlotStage(
                    "BeginGenerateGraphics",
                    () => engine.BeginGenerateGraphics(null),
                    telemetry,
                    frame);
                graphicsBegun = true;
                EndStage(
                    "EndGenerateGraphics",
                    () => engine.EndGenerateGraphics(null),
                    ref graphicsBegun,
                    telemetry,
                    frame);
                EndStage(
                    "EndPage",
                    () => engine.EndPage(null),
                    ref pageBegun,
                    telemetry,
                    frame);
                EndStage(
                    "EndDocument",
                    () => engine.EndDocument(null),
                    ref senderBegun,
                    telemetry,
                    frame);
                EndStage(
                    "EndPlot",
                    () => engine.EndPlot(null),
                    ref planBegun,
                    telemetry,
                    frame);
                EndStage(
                    "ProgressEndPlot",
                    progress.OnEndPlot,
                    ref documentBegun,
                    telemetry,
                    frame);
            }
            catch (Exception exception)
            {
                // The failure is recorded only so the finally block knows not to replace it with a
                // cleanup error.
                publicFailure = exception;
                throw;
            }
            finally
            {
                // Stages whose begun flag is still set are ended innermost first; failures are
                // recorded and the remaining stages are still ended.
                TryCleanup(
                    "CleanupEndGenerateGraphics",
                    () => engine.EndGenerateGraphics(null),
                    ref graphicsBegun,
                    ref cleanupFailure,
                    telemetry,
                    frame);
                TryCleanup(
                    "CleanupEndPage",
                    () => engine.EndPage(null),
                    ref pageBegun,
                    ref cleanupFailure,
                    telemetry,
                    frame);
                TryCleanup(
                    "CleanupEndDocument",
                    () => engine.EndDocument(null),
                    ref senderBegun,
                    ref cleanupFailure,
                    telemetry,
                    frame);
                TryCleanup(
                    "CleanupEndPlot",
                    () => engine.EndPlot(null),
                    ref planBegun,
                    ref cleanupFailure,
                    telemetry,
                    frame);
                TryCleanup(
                    "CleanupProgressEndPlot",
                    progress.OnEndPlot,
                    ref documentBegun,
                    ref cleanupFailure,
                    telemetry,
                    frame);
                if (publicFailure == null && cleanupFailure != null)
                {
                    throw cleanupFailure;
                }
            }
        }

        /// <summary>
        /// Polls PlotFactory.ProcessPlotState through the barrier until it reports NotPlotting or
        /// the timeout elapses. The finally block reports READY or TIMEOUT with the state read at
        /// that moment, and any exception from the barrier propagates to the caller.
        /// </summary>
        private static void WaitForPlotState(
            string stage,
            Action<BatchPlotQueueTelemetry> telemetry,
            BatchPlotFrame frame)
        {
            var timer = Stopwatch.StartNew();
            bool ready = false;
            try
            {
                PlotStateWaitBarrier.WaitUntilReady(
                    stage,
                    () => PlotFactory.ProcessPlotState == ProcessPlotState.NotPlotting,
                    () => PlotFactory.ProcessPlotState.ToString(),
                    () => timer.ElapsedMilliseconds,
                    Thread.Sleep,
                    PlotStateWaitTimeoutMilliseconds,
                    PlotStatePollMilliseconds);
                // Set only when the barrier returns normally, so an exception leaves the TIMEOUT
                // code in the telemetry.
                ready = true;
            }
            finally
            {
                Emit(
                    telemetry,
                    frame,
                    stage,
                    ready ? "CAD_PLOT_STATE_READY" : "CAD_PLOT_STATE_TIMEOUT",
                    timer.ElapsedMilliseconds,
                    PlotFactory.ProcessPlotState.ToString());
            }
        }

        /// <summary>
        /// Ends a stage only if it was begun and records the first failure instead of throwing.
        /// RunPlotStage already wraps the error, so the stored exception wraps that stage exception
        /// and its ErrorStatus names InvalidOperationException.
        /// </summary>
        private static void TryCleanup(
            string stage,
            Action action,
            ref bool stageBegun,
            ref Exception firstError,
            Action<BatchPlotQueueTelemetry> telemetry,
            BatchPlotFrame frame)
        {
            if (!stageBegun)
            {
                return;
            }
            try
            {
                RunPlotStage(stage, action, telemetry, frame);
            }
            catch (Exception exception)
            {
                if (firstError == null)
                {
                    firstError = CreateStageException(stage, exception);
                }
            }
            finally
            {
                // The flag is cleared whether the action succeeded or failed, so each stage is
                // ended at most once.
                stageBegun = false;
            }
        }

        /// <summary>
        /// Unlike TryCleanup, a failure here propagates, but the flag is still cleared so the
        /// caller's cleanup does not call the same end step again.
        /// </summary>
        private static void EndStage(
            string stage,
            Action action,
            ref bool stageBegun,
            Action<BatchPlotQueueTelemetry> telemetry,
            BatchPlotFrame frame)
        {
            try
            {
                RunPlotStage(stage, action, telemetry, frame);
            }
            finally
            {
                stageBegun = false;
            }
        }

        /// <summary>
        /// Runs one engine or validator call with timing. Any exception is rethrown as a stage
        /// exception naming the stage, and telemetry with code CAD_PLOT_STAGE is emitted on success
        /// and failure alike.
        /// </summary>
        private static void RunPlotStage(
            string stage,
            Action action,
            Action<BatchPlotQueueTelemetry> telemetry,
            BatchPlotFrame frame)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                action();
            }
            catch (Exception exception)
            {
                throw CreateStageException(stage, exception);
            }
            finally
            {
                Emit(
                    telemetry,
                    frame,
                    stage,
                    "CAD_PLOT_STAGE",
                    timer.ElapsedMilliseconds,
                    string.Empty);
            }
        }

        /// <summary>
        /// Builds one telemetry record and passes it to the callback; a null callback means nothing
        /// is reported, and a null message becomes empty.
        /// </summary>
        private static void Emit(
            Action<BatchPlotQueueTelemetry> telemetry,
            BatchPlotFrame frame,
            string stage,
            string code,
            long elapsedMilliseconds,
            string message)
        {
            if (telemetry == null)
            {
                return;
            }
            telemetry(new BatchPlotQueueTelemetry
            {
                Frame = frame,
                Stage = stage,
                Code = code,
                ElapsedMilliseconds = elapsedMilliseconds,
                Message = message ?? string.Empty
            });
        }

        /// <summary>
        /// Wraps an exception with its stage and error status, keeping the original as the inner
        /// exception. An IOException "Disk full" in stage BeginPage gives "PlotStage=BeginPage;
        /// ErrorStatus=IOException; Message=Disk full"; an AutoCAD runtime exception uses its
        /// ErrorStatus value instead of the type name.
        /// </summary>
        private static Exception CreateStageException(
            string stage,
            Exception exception)
        {
            Autodesk.AutoCAD.Runtime.Exception acadException =
                exception as Autodesk.AutoCAD.Runtime.Exception;
            string errorStatus = acadException == null
                ? exception.GetType().Name
                : acadException.ErrorStatus.ToString();
            return new InvalidOperationException(
                "PlotStage=" + stage +
                "; ErrorStatus=" + errorStatus +
                "; Message=" + exception.Message,
                exception);
        }

        /// <summary>
        /// Scans the layout dictionary in order and returns the first entry whose key matches name
        /// ignoring case, or ObjectId.Null when none does.
        /// </summary>
        private static ObjectId FindLayout(
            Database database,
            Transaction transaction,
            string name)
        {
            var dictionary = (DBDictionary)transaction.GetObject(
                database.LayoutDictionaryId,
                OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dictionary)
            {
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Keeps one drawing open for a series of single-frame printer submissions. Each Submit
        /// runs PlotCore with a tolerated post-plot idle timeout and reports the outcome through
        /// IsUnsafeForNextItem, UnsafeReason and QueueJobId, which describe only the latest Submit.
        /// </summary>
        private sealed class QueueFileSession : IBatchPlotQueueFileSession,
            IBatchPlotQueueFileSessionStatus,
            IBatchPlotQueueFileSessionReceiptStatus
        {
            private readonly AutoCadPdfPlotter _owner;
            private readonly string _drawingPath;
            private readonly Action<BatchPlotQueueTelemetry> _telemetry;
            /// <summary>
            /// Null after Dispose; Submit treats null as disposed and Dispose uses it to run at
            /// most once.
            /// </summary>
            private Database _database;
            /// <summary>
            /// After the first Submit, later ones report DatabaseReuse telemetry.
            /// </summary>
            private bool _used;
            private BatchPlotFrame _lastFrame;
            private int _queueJobId;
            /// <summary>
            /// Set only after PlotCore returns, so a first Submit that throws leaves it false and
            /// the next Submit resolves xrefs again.
            /// </summary>
            private bool _xrefsResolved;

            public QueueFileSession(
                AutoCadPdfPlotter owner,
                BatchPlotFrame firstFrame,
                Action<BatchPlotQueueTelemetry> telemetry)
            {
                _owner = owner;
                // Stored as a full path so Submit can compare drawings regardless of relative path
                // form.
                _drawingPath = Path.GetFullPath(firstFrame.DrawingPath);
                _telemetry = telemetry;
                _lastFrame = firstFrame;
                var timer = Stopwatch.StartNew();
                // The database is opened in the constructor, so an unreadable drawing fails Open
                // before any session exists.
                _database = AutoCadReadOnlyDatabaseOpener.Open(_drawingPath);
                AutoCadPdfPlotter.Emit(
                    _telemetry,
                    firstFrame,
                    "DatabaseOpen",
                    "CAD_DATABASE_OPEN",
                    timer.ElapsedMilliseconds,
                    _drawingPath);
            }

            /// <summary>
            /// True when the last Submit plotted but the post-plot idle wait timed out;
            /// UnsafeReason then holds the timeout message.
            /// </summary>
            public bool IsUnsafeForNextItem
            {
                get { return _unsafeForNextItem; }
            }

            private bool _unsafeForNextItem;

            public string UnsafeReason
            {
                get { return _unsafeReason; }
            }

            /// <summary>
            /// Zero unless the last Submit obtained a spooler receipt.
            /// </summary>
            public int QueueJobId
            {
                get { return _queueJobId; }
            }

            private string _unsafeReason = string.Empty;

            /// <summary>
            /// Plots one frame of the session's drawing to the configured queue. Monitor start and
            /// receipt failures are only reported as telemetry, while PlotCore failures propagate;
            /// the monitor is disposed on every path.
            /// </summary>
            public void Submit(BatchPlotFrame frame)
            {
                if (_database == null)
                {
                    throw new ObjectDisposedException("QueueFileSession");
                }
                // Only frames of the drawing opened by the constructor are accepted, compared by
                // full path ignoring case.
                if (!string.Equals(
                        Path.GetFullPath(frame.DrawingPath),
                        _drawingPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Queue file session cannot submit a different drawing.");
                }
                if (_used)
                {
                    AutoCadPdfPlotter.Emit(
                        _telemetry,
                        frame,
                        "DatabaseReuse",
                        "CAD_DATABASE_REUSE",
                        0,
                        _drawingPath);
                }
                _used = true;
                _lastFrame = frame;
                // Status is reset before plotting, so a Submit that throws leaves the unsafe flag
                // false and the job id 0.
                _unsafeForNextItem = false;
                _unsafeReason = string.Empty;
                _queueJobId = 0;
                ICadPrinterQueueReceiptMonitor monitor = null;
                try
                {
                    // A monitor that cannot start does not stop the plot; the frame is still
                    // submitted, just without receipt confirmation.
                    try
                    {
                        monitor = WinSpoolCadPrinterQueueReceiptMonitor.Start(
                            _owner._outputSettings.WindowsPrinterQueue,
                            frame.DrawingPath);
                        AutoCadPdfPlotter.Emit(
                            _telemetry,
                            frame,
                            "QueueMonitorReady",
                            "CAD_QUEUE_MONITOR_READY",
                            0,
                            _owner._outputSettings.WindowsPrinterQueue);
                    }
                    catch (Exception exception)
                    {
                        AutoCadPdfPlotter.Emit(
                            _telemetry,
                            frame,
                            "QueueReceiptUnconfirmed",
                            "CAD_QUEUE_MONITOR_UNAVAILABLE",
                            0,
                            exception.Message ?? string.Empty);
                    }

                    if (_xrefsResolved)
                    {
                        AutoCadPdfPlotter.Emit(
                            _telemetry,
                            frame,
                            "XrefReuse",
                            "CAD_XREF_REUSED",
                            0,
                            _drawingPath);
                    }
                    // Plots to the printer with no output path, using the session's telemetry,
                    // tolerating an idle timeout after the plot and resolving xrefs only if not
                    // yet done on this database.
                    string warning = _owner.PlotCore(
                        frame,
                        false,
                        null,
                        _database,
                        _telemetry,
                        true,
                        !_xrefsResolved);
                    _xrefsResolved = true;
                    if (monitor != null)
                    {
                        // A missing or late receipt is reported as unconfirmed and leaves
                        // QueueJobId at 0; it does not fail the Submit.
                        try
                        {
                            PrinterQueueJobEvidence receipt =
                                monitor.WaitForReceipt(
                                    AutoCadPdfPlotter.QueueReceiptTimeout);
                            AutoCadPdfPlotter.Emit(
                                _telemetry,
                                frame,
                                "QueueReceipt",
                                "CAD_QUEUE_RECEIPT_CONFIRMED",
                                0,
                                "JobId=" + receipt.JobId.ToString());
                            _queueJobId = receipt.JobId;
                        }
                        catch (Exception exception)
                        {
                            AutoCadPdfPlotter.Emit(
                                _telemetry,
                                frame,
                                "QueueReceiptUnconfirmed",
                                "CAD_QUEUE_RECEIPT_UNCONFIRMED",
                                0,
                                exception.Message ?? string.Empty);
                        }
                    }
                    // A non-empty warning can only be the tolerated idle-timeout message returned
                    // by PlotCore.
                    if (!string.IsNullOrEmpty(warning))
                    {
                        _unsafeForNextItem = true;
                        _unsafeReason = warning;
                    }
                }
                finally
                {
                    // Disposed in finally so the spooler monitor is released even when PlotCore
                    // throws.
                    if (monitor != null)
                    {
                        monitor.Dispose();
                    }
                }
            }

            /// <summary>
            /// Closes the database once; later calls return early. DatabaseClose telemetry is
            /// emitted with the last submitted frame even if disposal throws.
            /// </summary>
            public void Dispose()
            {
                if (_database == null)
                {
                    return;
                }
                var timer = Stopwatch.StartNew();
                try
                {
                    _database.Dispose();
                }
                finally
                {
                    _database = null;
                    AutoCadPdfPlotter.Emit(
                        _telemetry,
                        _lastFrame,
                        "DatabaseClose",
                        "CAD_DATABASE_CLOSE",
                        timer.ElapsedMilliseconds,
                        _drawingPath);
                }
            }
        }

        /// <summary>
        /// One drawing's open database and a single transaction shared by every batch page on that
        /// drawing; FirstFrame supplies the frame for open and close telemetry.
        /// </summary>
        private sealed class QueueBatchDrawingContext
        {
            public Database Database;
            public Transaction Transaction;
            public BatchPlotFrame FirstFrame;

            /// <summary>
            /// Opens the drawing read-only, resolves xrefs with it as the working database and
            /// starts the shared transaction. On any failure the partly built context is disposed
            /// before rethrowing, and the previous working database is restored either way.
            /// </summary>
            public static QueueBatchDrawingContext Open(
                BatchPlotFrame frame,
                Action<BatchPlotQueueTelemetry> telemetry)
            {
                var context = new QueueBatchDrawingContext
                {
                    FirstFrame = frame
                };
                Database oldDatabase = HostApplicationServices.WorkingDatabase;
                try
                {
                    var timer = Stopwatch.StartNew();
                    context.Database = AutoCadReadOnlyDatabaseOpener.Open(
                        frame.DrawingPath);
                    AutoCadPdfPlotter.Emit(
                        telemetry,
                        frame,
                        "DatabaseOpen",
                        "CAD_DATABASE_OPEN",
                        timer.ElapsedMilliseconds,
                        frame.DrawingPath);
                    HostApplicationServices.WorkingDatabase = context.Database;
                    AutoCadReadOnlyDatabaseOpener.ResolveXrefsForPlot(
                        context.Database,
                        frame.DrawingPath);
                    // The transaction stays open after Open returns; pages read layouts through it
                    // until the batch disposes the context.
                    context.Transaction =
                        context.Database.TransactionManager.StartTransaction();
                    return context;
                }
                catch
                {
                    context.Dispose(telemetry);
                    throw;
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = oldDatabase;
                }
            }

            /// <summary>
            /// Disposes the transaction before the database, drops both references and reports
            /// DatabaseClose for the first frame.
            /// </summary>
            public void Dispose(Action<BatchPlotQueueTelemetry> telemetry)
            {
                var timer = Stopwatch.StartNew();
                if (Transaction != null)
                {
                    Transaction.Dispose();
                }
                if (Database != null)
                {
                    Database.Dispose();
                }
                Transaction = null;
                Database = null;
                if (FirstFrame != null)
                {
                    AutoCadPdfPlotter.Emit(
                        telemetry,
                        FirstFrame,
                        "DatabaseClose",
                        "CAD_DATABASE_CLOSE",
                        timer.ElapsedMilliseconds,
                        FirstFrame.DrawingPath);
                }
            }
        }

        /// <summary>
        /// Maps full drawing paths, ignoring case, to open contexts, so each drawing in a batch is
        /// opened once.
        /// </summary>
        private sealed class QueueBatchDrawingContexts
        {
            private readonly Dictionary<string, QueueBatchDrawingContext>
                _items = new Dictionary<string, QueueBatchDrawingContext>(
                    StringComparer.OrdinalIgnoreCase);

            public QueueBatchDrawingContext Acquire(
                BatchPlotFrame frame,
                Action<BatchPlotQueueTelemetry> telemetry)
            {
                string path = Path.GetFullPath(frame.DrawingPath);
                QueueBatchDrawingContext context;
                // A second task on the same drawing gets the existing context and a DatabaseReused
                // event instead of a new open.
                if (_items.TryGetValue(path, out context))
                {
                    AutoCadPdfPlotter.Emit(
                        telemetry,
                        frame,
                        "DatabaseReused",
                        "CAD_DATABASE_REUSED",
                        0,
                        path);
                    return context;
                }
                // If opening fails, nothing is added, so a later task on the same drawing tries to
                // open it again.
                context = QueueBatchDrawingContext.Open(frame, telemetry);
                _items.Add(path, context);
                return context;
            }

            /// <summary>
            /// Disposes every context, then clears the map so a repeated call finds nothing to
            /// dispose.
            /// </summary>
            public void Dispose(Action<BatchPlotQueueTelemetry> telemetry)
            {
                foreach (var item in _items.Values)
                {
                    item.Dispose(telemetry);
                }
                _items.Clear();
            }
        }

        /// <summary>
        /// One prepared batch page. It owns only its PlotSettings; Database and Transaction are
        /// borrowed from the drawing context and are merely dropped on Dispose. A second Dispose
        /// finds Settings null and only clears fields.
        /// </summary>
        private sealed class QueueBatchPage : IDisposable
        {
            public BatchPlotPreparedTask Task;
            public Database Database;
            public Transaction Transaction;
            public PlotSettings Settings;
            public PlotInfo PlotInfo;
            public string CompatibilityKey;

            /// <summary>
            /// Prepares a page the same way PlotCore prepares a single plot: validate the frame,
            /// acquire the drawing context, read the layout, copy its settings, resolve the
            /// environment, recheck the destination, compute the compatibility key, apply settings
            /// and validate the PlotInfo. Any failure disposes the page's settings and propagates.
            /// </summary>
            public static QueueBatchPage Create(
                AutoCadPdfPlotter owner,
                BatchPlotPreparedTask task,
                Action<BatchPlotQueueTelemetry> telemetry,
                QueueBatchDrawingContexts drawingContexts)
            {
                var page = new QueueBatchPage
                {
                    Task = task
                };
                BatchPlotFrame frame = task.Frame;
                // These checks run before the try block, so a failure here leaves no settings to
                // dispose.
                frame.Validate();
                if (!frame.Print)
                {
                    throw new InvalidOperationException(
                        "The queue plan row is not enabled.");
                }
                Database oldDatabase = HostApplicationServices.WorkingDatabase;
                try
                {
                    // Checked inside the try so the working database is still restored, even
                    // though nothing has been changed yet.
                    if (drawingContexts == null)
                    {
                        throw new ArgumentNullException("drawingContexts");
                    }
                    QueueBatchDrawingContext context =
                        drawingContexts.Acquire(frame, telemetry);
                    page.Database = context.Database;
                    // Layout lookup and environment resolution run with the page's drawing as the
                    // working database; the finally block restores the previous one.
                    HostApplicationServices.WorkingDatabase = page.Database;
                    page.Transaction = context.Transaction;
                    ObjectId id = AutoCadPdfPlotter.FindLayout(
                        page.Database,
                        page.Transaction,
                        frame.SpaceName);
                    if (id.IsNull)
                    {
                        throw new InvalidOperationException(
                            "The planned layout no longer exists: " +
                            frame.SpaceName);
                    }
                    Layout layout = (Layout)page.Transaction.GetObject(
                        id,
                        OpenMode.ForRead);
                    // The page's own settings copy, later wrapped in PlotInfo as the override used
                    // by the batch engine.
                    page.Settings = new PlotSettings(layout.ModelType);
                    page.Settings.CopyFrom(layout);
                    PlotConfigurationResolution resolution =
                        new AutoCadPlotEnvironmentAdapter(
                                page.Database,
                                page.Settings)
                            .Resolve(owner._outputSettings);
                    // Same split as PlotCore: policy-marked skip codes become
                    // BatchPlotSkipException, all other codes an InvalidOperationException with
                    // the code.
                    if (!resolution.IsSuccess)
                    {
                        if (BatchPlotConfigurationFailurePolicy.IsExecutionSkip(
                                resolution.ErrorCode))
                        {
                            throw new BatchPlotSkipException(
                                resolution.Message);
                        }
                        throw new InvalidOperationException(
                            "Plot configuration changed [" +
                            resolution.ErrorCode.ToString() + "]: " +
                            resolution.Message);
                    }
                    ResolvedPlotConfiguration resolved =
                        resolution.Configuration;
                    // A destination that no longer matches the configured kind and queue skips the
                    // page, compared case-insensitively.
                    if (resolved.DestinationKind !=
                            owner._outputSettings.DestinationKind ||
                        !string.Equals(
                            resolved.WindowsPrinterQueue,
                            owner._outputSettings.WindowsPrinterQueue,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new BatchPlotSkipException(
                            "The verified output destination changed before execution.");
                    }
                    // The key is built from the resolved configuration and options, before the
                    // settings are applied to the page.
                    page.CompatibilityKey = BuildCompatibilityKey(
                        frame,
                        resolved,
                        owner._sessionOptions);
                    AutoCadPdfPlotter.ApplyQueueBatchSettings(
                        page.Settings,
                        resolved,
                        frame,
                        owner._sessionOptions,
                        telemetry);
                    page.PlotInfo = new PlotInfo
                    {
                        Layout = id,
                        OverrideSettings = page.Settings
                    };
                    // Validation runs as a timed stage, so a failure carries the ValidatePlotInfo
                    // stage name in its message.
                    AutoCadPdfPlotter.RunPlotStage(
                        "ValidatePlotInfo",
                        () => new PlotInfoValidator
                        {
                            MediaMatchingPolicy = MatchingPolicy.MatchEnabled
                        }.Validate(page.PlotInfo),
                        telemetry,
                        frame);
                    return page;
                }
                catch
                {
                    // Only this page's settings are released; the shared drawing context stays in
                    // the collection for other pages and is closed by SubmitBatch.
                    page.Dispose();
                    throw;
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = oldDatabase;
                }
            }

            public void Dispose()
            {
                if (Settings != null)
                {
                    Settings.Dispose();
                }
                Transaction = null;
                Settings = null;
                PlotInfo = null;
                Database = null;
            }
        }

        /// <summary>
        /// Marks a failure inside the multi-page engine protocol and records which page was in
        /// progress, or -1 before the first page. SubmitPreparedGroup uses the index to pick each
        /// page's failure disposition.
        /// </summary>
        private sealed class QueueBatchSubmissionException : InvalidOperationException
        {
            public QueueBatchSubmissionException(
                int pageIndex,
                Exception innerException)
                : base(
                    "Queue batch page protocol failed: " +
                    innerException.Message,
                    innerException)
            {
                PageIndex = pageIndex;
            }

            public int PageIndex { get; private set; }
        }
    }
}
