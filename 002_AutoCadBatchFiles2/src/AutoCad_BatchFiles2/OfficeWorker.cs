/*
 * Drives Word or Excel through late-bound COM, either to list a source's printable pages (probe)
 * or to output it as a PDF, a print-to-file result, or a job sent to a Windows printer queue. Each
 * call starts its own Office instance. It appends that instance's process identity to a manifest,
 * hides the instance, turns off alerts and macros, opens the source read-only, and releases every
 * COM object in finally blocks. Export saves the Windows default printer first and puts it back
 * and verifies it at the end. Any ActivePrinter change made in Word or Excel is also put back. The
 * page setup of each Word section or visible Excel worksheet is captured and re-applied before
 * output, and the results are reported as evidence. In interactive mode the queue is snapshotted
 * and watched from before the print call, so the new job can be confirmed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using CadRoadReferenceCenterline.BatchPlot;

namespace CadRoadReferenceCenterline.OfficeWorker
{
    /// <summary>
    /// Holds no mutable static state: every call builds, uses and tears down its own COM objects,
    /// so calls do not depend on one another.
    /// </summary>
    internal static class OfficeAutomation
    {
        /// <summary>
        /// Assigned to AutomationSecurity in Configure, before any source is opened, so macros in
        /// the opened file do not run.
        /// </summary>
        private const int ForceDisableMacros = 3;

        /// <summary>
        /// Used by ResolveOwnedProcess to turn the application's Hwnd into a process id; the
        /// returned thread id is ignored.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out int processId);

        /// <summary>
        /// ValidateRequest is called without requiring an output path, and the printer check is
        /// skipped for Pdf. The work is then dispatched on SourceKind. Any failure is traced and
        /// then rethrown unchanged.
        /// </summary>
        public static OfficeWorkerResponse Probe(OfficeWorkerRequest request)
        {
            try
            {
                ValidateRequest(request, false);
                ValidatePrinter(request);
                return IsWord(request) ? ProbeWord(request) : ProbeExcel(request);
            }
            catch (Exception error)
            {
                // Validation throws on a null request before anything else, so this trace must
                // fall back to empty strings instead of dereferencing it.
                OfficeRuntimeTrace.WriteRuntime(request == null ? string.Empty : request.SourcePath, request == null ? string.Empty : request.SourceKind, "Microsoft Office COM", false, "Probe", error);
                throw;
            }
        }

        public static OfficeWorkerResponse Export(OfficeWorkerRequest request)
        {
            // Uses the spooler-backed barrier; the internal overload takes the barrier as a
            // parameter so a caller can supply another queue-watching strategy.
            return Export(request, new WinSpoolPrinterQueueSubmissionBarrier());
        }

        internal static OfficeWorkerResponse Export(
            OfficeWorkerRequest request,
            IPrinterQueueSubmissionBarrier submissionBarrier)
        {
            ValidateRequest(request, true);
            ValidatePrinter(request);
            // Captured before any Office work so the finally block can put the system default
            // back. Pdf exports never touch a printer, so they skip both the capture and the
            // restore.
            string previousDefaultPrinter = IsPdf(request) ? string.Empty : new System.Drawing.Printing.PrinterSettings().PrinterName;
            // Errors are held in locals instead of propagating at once, so the default printer is
            // always restored before anything is thrown or returned.
            Exception exportError = null;
            Exception restoreError = null;
            PrinterQueueJobEvidence receipt = null;
            List<OfficePageSetupEvidence> pageSetupEvidence = new List<OfficePageSetupEvidence>();
            try
            {
                receipt = IsWord(request) ? ExportWord(request, submissionBarrier, pageSetupEvidence) : ExportExcel(request, submissionBarrier, pageSetupEvidence);
            }
            catch (Exception error)
            {
                exportError = error;
            }
            finally
            {
                if (!IsPdf(request))
                {
                    // Runs whether or not the export failed; a restore failure is kept so it can
                    // outrank the export error below.
                    try { RestoreSystemDefaultPrinter(previousDefaultPrinter); }
                    catch (Exception error) { restoreError = error; }
                }
            }
            if (restoreError != null)
            {
                // A failed restore is reported first. The export error, if there was one, becomes
                // the inner exception; otherwise the restore error itself does.
                throw new InvalidOperationException("Windows默认打印机恢复失败：" + restoreError.Message, exportError ?? restoreError);
            }
            // An unconfirmable queue receipt is not thrown. It is returned as an unsuccessful
            // response with a distinct ResultKind, so the caller can tell it apart from a hard
            // failure.
            if (exportError is PrinterQueueSubmissionCannotConfirmException)
            {
                return new OfficeWorkerResponse
                {
                    Success = false,
                    ResultKind = "CannotConfirmPrinterQueueReceipt",
                    Diagnostic = exportError.Message
                };
            }
            if (exportError != null) throw exportError;
            // Interactive submissions produce no file to wait for. The response carries the queue
            // receipt instead; with no receipt the id is 0 and the name is empty. QueueReceiptUtc
            // is the time this response is built.
            if (IsInteractive(request))
            {
                OfficeWorkerResponse response = Success(new List<OfficeWorkerPage>(), "已提交pdfFactory打印队列；请在pdfFactory预览中人工保存FP。");
                response.ResultKind = "SubmittedToPrinter";
                response.QueueJobId = receipt == null ? 0 : receipt.JobId;
                response.QueueDocumentName = receipt == null ? string.Empty : receipt.DocumentName;
                response.QueueReceiptUtc = DateTime.UtcNow;
                response.PageSetupEvidence = pageSetupEvidence;
                response.Diagnostic = AppendPageSetupDiagnostic(response.Diagnostic, pageSetupEvidence);
                return response;
            }
            // WaitForOutput returns quietly on timeout, so the check that follows is what turns a
            // missing or empty file after 30 seconds into an IOException.
            WaitForOutput(request.OutputPath, TimeSpan.FromSeconds(30));
            if (!File.Exists(request.OutputPath) || new FileInfo(request.OutputPath).Length == 0)
            {
                throw new IOException("Office did not create a non-empty output file.");
            }
            // Only PDF output is parsed back as a check; print-to-file output is accepted once it
            // exists and is non-empty.
            if (IsPdf(request))
            {
                OfficeWorkerResponse inspection = PdfOperations.Inspect(request.OutputPath);
                if (!inspection.Success) throw new InvalidDataException("Office created an unreadable PDF: " + inspection.Diagnostic);
            }
            OfficeWorkerResponse fileCreated = Success(new List<OfficeWorkerPage>(), string.Empty);
            fileCreated.ResultKind = "FileCreated";
            fileCreated.PageSetupEvidence = pageSetupEvidence;
            fileCreated.Diagnostic = AppendPageSetupDiagnostic(fileCreated.Diagnostic, pageSetupEvidence);
            return fileCreated;
        }

        /// <summary>
        /// Treats a Word document as a single page with token "document" and ordinal 0. The
        /// progress flags record how far the probe got, so a failure trace shows the last stage
        /// reached.
        /// </summary>
        private static OfficeWorkerResponse ProbeWord(OfficeWorkerRequest request)
        {
            object application = null; object documents = null; object document = null;
            bool progIdFound = false;
            bool applicationCreated = false;
            bool documentOpened = false;
            try
            {
                // Looked up only for the trace; Create repeats this lookup and throws if the
                // ProgID is missing.
                progIdFound = Type.GetTypeFromProgID("Word.Application", false) != null;
                OfficeRuntimeTrace.WriteWordProbe(request.SourcePath, progIdFound, false, false, 0, false, "ProgId", null);
                application = Create("Word.Application", request);
                applicationCreated = true;
                OfficeRuntimeTrace.WriteWordProbe(request.SourcePath, progIdFound, true, false, 0, false, "ApplicationCreated", null);
                Configure(application);
                documents = ComReflection.Get(application, "Documents");
                document = OpenWord(documents, request.SourcePath);
                documentOpened = true;
                OfficeRuntimeTrace.WriteWordProbe(request.SourcePath, progIdFound, true, true, 1, true, "Completed", null);
                return Success(new List<OfficeWorkerPage> { new OfficeWorkerPage { TokenId = "document", DisplayName = Path.GetFileName(request.SourcePath), Ordinal = 0 } }, string.Empty);
            }
            catch (Exception error)
            {
                OfficeRuntimeTrace.WriteWordProbe(request.SourcePath, progIdFound, applicationCreated, documentOpened, documentOpened ? 1 : 0, false, "ProbeWord", error);
                throw;
            }
            finally
            {
                // Cleanup runs on success and failure alike: close without saving, release the
                // document and collection, quit, then release the application.
                CloseWord(document); ComReflection.Release(ref document); ComReflection.Release(ref documents); Quit(application); ComReflection.Release(ref application);
            }
        }

        /// <summary>
        /// Lists each visible worksheet as a page. TokenId uses the sheet's 1-based index in
        /// Worksheets, and Ordinal is its 0-based position among visible sheets. Example: sheets 1
        /// and 3 visible and sheet 2 hidden give tokens sheet:1 and sheet:3 with ordinals 0 and 1.
        /// </summary>
        private static OfficeWorkerResponse ProbeExcel(OfficeWorkerRequest request)
        {
            object app = null; object workbooks = null; object workbook = null; object worksheets = null;
            List<OfficeWorkerPage> pages = new List<OfficeWorkerPage>();
            bool progIdFound = false;
            bool applicationCreated = false;
            bool workbookOpened = false;
            int worksheetCount = 0;
            try
            {
                progIdFound = Type.GetTypeFromProgID("Excel.Application", false) != null;
                OfficeRuntimeTrace.WriteExcelProbe(request.SourcePath, progIdFound, false, false, 0, false, "ProgId", null);
                // Each step runs through Stage, so a failure surfaces as "<step> failed." with the
                // COM error as its inner exception.
                app = Stage("Create Excel.Application", delegate {
                    return Create("Excel.Application", request);
                });
                applicationCreated = true;
                OfficeRuntimeTrace.WriteExcelProbe(request.SourcePath, progIdFound, true, false, 0, false, "ApplicationCreated", null);
                Stage("Configure Excel.Application", delegate {
                    Configure(app);
                });
                workbooks = Stage("Read Excel.Workbooks", delegate {
                    return ComReflection.Get(app, "Workbooks");
                });
                workbook = Stage("Open Excel workbook", delegate {
                    return OpenExcel(workbooks, request.SourcePath);
                });
                workbookOpened = true;
                worksheets = Stage("Read Excel.Worksheets", delegate {
                    return ComReflection.Get(workbook, "Worksheets");
                });
                int count = Convert.ToInt32(ComReflection.Get(worksheets, "Count"));
                worksheetCount = count;
                for (int i = 1; i <= count; i++)
                {
                    // Each sheet reference is released inside the loop, including sheets that are
                    // skipped by the continue below.
                    object sheet = null;
                    try
                    {
                        sheet = ComReflection.GetIndexed(worksheets, "Item", new object[] { i });
                        // XlSheetVisibility.xlSheetVisible = -1.
                        if (Convert.ToInt32(ComReflection.Get(sheet, "Visible")) != -1) continue;
                        string name = Convert.ToString(ComReflection.Get(sheet, "Name"));
                        pages.Add(new OfficeWorkerPage { TokenId = "sheet:" + i.ToString(), DisplayName = name, Ordinal = pages.Count });
                    }
                    finally { ComReflection.Release(ref sheet); }
                }
                // A successful probe therefore always returns at least one page.
                if (pages.Count == 0) throw new InvalidOperationException("Excel workbook has no visible worksheets.");
                OfficeRuntimeTrace.WriteExcelProbe(request.SourcePath, progIdFound, true, true, worksheetCount, true, "Completed", null);
                return Success(pages, string.Empty);
            }
            catch (Exception error)
            {
                OfficeRuntimeTrace.WriteExcelProbe(request.SourcePath, progIdFound, applicationCreated, workbookOpened, worksheetCount, false, "ProbeExcel", error);
                throw;
            }
            finally
            {
                // Release order is inner objects first, then the workbook is closed and released,
                // and the application quits last.
                ComReflection.Release(ref worksheets); CloseExcel(workbook); ComReflection.Release(ref workbook); ComReflection.Release(ref workbooks); Quit(app); ComReflection.Release(ref app);
            }
        }

        /// <summary>
        /// Identity of a created Office process. Key joins name, id and start ticks, so a later
        /// process that reuses the same id does not match; for example "EXCEL:4321:&lt;ticks&gt;".
        /// IsProtected compares Key ordinally against the caller's protected keys.
        /// </summary>
        private sealed class OfficeProcessRecord
        {
            public int ProcessId;
            public string ProcessName;
            public DateTime StartUtc;
            public string Key
            {
                get { return ProcessName + ":" + ProcessId.ToString() + ":" + StartUtc.Ticks.ToString(); }
            }
        }

        /// <summary>
        /// PDF mode preserves page setup and then calls ExportAsFixedFormat with format 17 (PDF).
        /// Printer modes first switch Word's ActivePrinter to the requested queue and confirm it,
        /// and only then preserve page setup. This way the values applied and verified are the ones
        /// present once the new printer is active. A receipt is returned only in interactive mode;
        /// every other path returns null.
        /// </summary>
        private static PrinterQueueJobEvidence ExportWord(
            OfficeWorkerRequest request,
            IPrinterQueueSubmissionBarrier submissionBarrier,
            List<OfficePageSetupEvidence> evidence)
        {
            object app = null; object documents = null; object document = null;
            string originalPrinter = null;
            // Set to true only after the ActivePrinter assignment succeeds, so the finally block
            // restores Word's printer only when it was actually changed.
            bool printerChanged = false;
            Exception restoreError = null;
            try
            {
                app = Create("Word.Application", request);
                Configure(app);
                documents = ComReflection.Get(app, "Documents");
                document = OpenWord(documents, request.SourcePath);
                // The captured units own PageSetup COM references, and the inner finally disposes
                // them before the document is closed.
                List<IOfficePageSetupUnit> wordPageSetups = CaptureWordPageSetups(document);
                try
                {
                    if (IsPdf(request))
                    {
                        PreservePageSetups(wordPageSetups, evidence);
                        Stage("Export Word document as PDF", delegate {
                            ComReflection.InvokeNamed(document, "ExportAsFixedFormat", new object[] { request.OutputPath, 17 }, new string[] { "OutputFileName", "ExportFormat" });
                        });
                        return null;
                    }
                    originalPrinter = Stage("Read Word ActivePrinter", delegate { return Convert.ToString(ComReflection.Get(app, "ActivePrinter")); });
                    Stage("Set Word ActivePrinter", delegate { ComReflection.Set(app, "ActivePrinter", request.WindowsPrinterQueue); });
                    printerChanged = true;
                    Stage("Confirm Word ActivePrinter", delegate { ConfirmActivePrinter(app, request.WindowsPrinterQueue); });
                    PreservePageSetups(wordPageSetups, evidence);
                    Stage("Activate Word document", delegate { ComReflection.Invoke(document, "Activate", new object[0]); });
                    if (IsInteractive(request))
                    {
                        // The baseline is taken and monitoring starts before PrintOut, so jobs
                        // already in the queue are not mistaken for this submission. The monitor
                        // waits up to 15 seconds.
                        IList<PrinterQueueJobEvidence> baseline = submissionBarrier.Snapshot(request.WindowsPrinterQueue);
                        using (IPrinterQueueSubmissionMonitor monitor = submissionBarrier.StartMonitoring(
                            request.WindowsPrinterQueue,
                            request.SourcePath,
                            baseline,
                            DateTime.UtcNow,
                            TimeSpan.FromSeconds(15)))
                        {
                            try
                            {
                                Stage("Submit Word document", delegate {
                                    // Background false makes PrintOut return only after Word has
                                    // spooled the job, and PrintToFile false sends it to the queue
                                    // rather than to a file.
                                    ComReflection.InvokeNamed(document, "PrintOut", new object[] { false, false }, new string[] { "Background", "PrintToFile" });
                                });
                            }
                            catch
                            {
                                // Cancels the watcher and waits for it to stop before the failure
                                // propagates; the using block then disposes it.
                                monitor.CancelAndJoin();
                                throw;
                            }
                            // WaitForReceipt is not wrapped in Stage, so a
                            // PrinterQueueSubmissionCannotConfirmException reaches Export
                            // unwrapped and becomes the CannotConfirmPrinterQueueReceipt response.
                            return monitor.WaitForReceipt();
                        }
                    }
                    Stage("Print Word document", delegate {
                        // Non-interactive printer mode has the driver write its output to
                        // OutputPath instead of queueing a job.
                        ComReflection.InvokeNamed(document, "PrintOut", new object[] { false, true, request.OutputPath }, new string[] { "Background", "PrintToFile", "OutputFileName" });
                    });
                    return null;
                }
                finally
                {
                    DisposePageSetups(wordPageSetups);
                }
            }
            finally
            {
                if (printerChanged)
                {
                    try
                    {
                        // Word's original printer is set back and read back. A failure is held
                        // until the COM cleanup has run and is then thrown.
                        ComReflection.Set(app, "ActivePrinter", originalPrinter);
                        ConfirmActivePrinter(app, originalPrinter);
                    }
                    catch (Exception error) { restoreError = error; }
                }
                CloseWord(document); ComReflection.Release(ref document); ComReflection.Release(ref documents); Quit(app); ComReflection.Release(ref app);
                if (restoreError != null)
                    throw new InvalidOperationException("Word打印机恢复失败：" + restoreError.Message, restoreError);
            }
        }

        /// <summary>
        /// Unlike ExportWord, ActivePrinter is never set directly. The queue is passed to PrintOut,
        /// and the code then confirms that Excel reports that queue as active. Monitoring, when
        /// interactive, starts before PrintOut, and page setup is preserved just before printing.
        /// </summary>
        private static PrinterQueueJobEvidence ExportExcel(
            OfficeWorkerRequest request,
            IPrinterQueueSubmissionBarrier submissionBarrier,
            List<OfficePageSetupEvidence> evidence)
        {
            object app = null; object workbooks = null; object workbook = null;
            string originalPrinter = null;
            bool printerChanged = false;
            Exception restoreError = null;
            try
            {
                app = Create("Excel.Application", request);
                Configure(app);
                workbooks = ComReflection.Get(app, "Workbooks");
                workbook = OpenExcel(workbooks, request.SourcePath);
                List<IOfficePageSetupUnit> excelPageSetups = CaptureExcelPageSetups(workbook);
                try
                {
                    if (IsPdf(request))
                    {
                        PreservePageSetups(excelPageSetups, evidence);
                        Stage("Export Excel workbook as PDF", delegate {
                            // Type 0 is PDF and Quality 0 is standard. Document properties are
                            // included, and IgnorePrintAreas false keeps each sheet's print area.
                            ComReflection.InvokeNamed(workbook, "ExportAsFixedFormat", new object[] { 0, request.OutputPath, 0, true, false }, new string[] { "Type", "Filename", "Quality", "IncludeDocProperties", "IgnorePrintAreas" });
                        });
                        return null;
                    }
                    // Read before PrintOut changes it, so the finally block can put Excel's
                    // printer back.
                    originalPrinter = Convert.ToString(ComReflection.Get(app, "ActivePrinter"));
                    IList<PrinterQueueJobEvidence> baseline = null;
                    IPrinterQueueSubmissionMonitor monitor = null;
                    if (IsInteractive(request))
                    {
                        baseline = submissionBarrier.Snapshot(request.WindowsPrinterQueue);
                        monitor = submissionBarrier.StartMonitoring(
                            request.WindowsPrinterQueue,
                            request.SourcePath,
                            baseline,
                            DateTime.UtcNow,
                            TimeSpan.FromSeconds(15));
                    }
                    try
                    {
                        PreservePageSetups(excelPageSetups, evidence);
                        // Positional Workbook.PrintOut arguments: From and To are missing (all
                        // pages), Copies 1, Preview false, then the ActivePrinter queue,
                        // PrintToFile (on unless interactive), Collate true, the output file name
                        // only when printing to file, and IgnorePrintAreas false.
                        ComReflection.Invoke(workbook, "PrintOut", new object[] {
                            Type.Missing, Type.Missing, 1, false, request.WindowsPrinterQueue,
                            !IsInteractive(request), true,
                            IsInteractive(request) ? Type.Missing : (object)request.OutputPath,
                            false
                        });
                    }
                    catch
                    {
                        // The monitor exists only in interactive mode; it is cancelled and joined
                        // before the error propagates.
                        if (monitor != null) monitor.CancelAndJoin();
                        throw;
                    }
                    // Marked only after PrintOut succeeds, because the printer switch happens as
                    // part of that call. A mismatch found by the check below therefore still
                    // triggers the restore.
                    printerChanged = true;
                    ConfirmActivePrinter(app, request.WindowsPrinterQueue);
                    if (IsInteractive(request))
                    {
                        // The monitor is disposed once WaitForReceipt returns or throws.
                        using (monitor)
                        {
                            return monitor.WaitForReceipt();
                        }
                    }
                    return null;
                }
                finally
                {
                    DisposePageSetups(excelPageSetups);
                }
            }
            finally
            {
                if (printerChanged)
                {
                    try
                    {
                        ComReflection.Set(app, "ActivePrinter", originalPrinter);
                        ConfirmActivePrinter(app, originalPrinter);
                    }
                    catch (Exception error) { restoreError = error; }
                }
                CloseExcel(workbook); ComReflection.Release(ref workbook); ComReflection.Release(ref workbooks); Quit(app); ComReflection.Release(ref app);
                if (restoreError != null)
                    throw new InvalidOperationException("Excel打印机恢复失败：" + restoreError.Message, restoreError);
            }
        }

        /// <summary>
        /// Adapts one Word section's PageSetup to the preserver. It owns that COM reference and
        /// releases it on Dispose. Capture reads orientation, paper size, page size and seven
        /// distances in a fixed order: top, bottom, left, right, header, footer, gutter. Apply
        /// relies on that same order when writing the values back.
        /// </summary>
        private sealed class WordPageSetupUnit : IOfficePageSetupUnit
        {
            private object _pageSetup;
            private readonly int _ordinal;

            internal WordPageSetupUnit(object pageSetup, int ordinal)
            {
                if (pageSetup == null) throw new ArgumentNullException("pageSetup");
                _pageSetup = pageSetup;
                _ordinal = ordinal;
            }

            public OfficePageSetupSnapshot Capture()
            {
                OfficePageSetupSnapshot snapshot = new OfficePageSetupSnapshot();
                snapshot.UnitKind = "WordSection";
                snapshot.Ordinal = _ordinal;
                snapshot.RawOrientation = IntValue(_pageSetup, "Orientation");
                snapshot.PaperSize = IntValue(_pageSetup, "PaperSize");
                snapshot.PageWidth = DoubleValue(_pageSetup, "PageWidth");
                snapshot.PageHeight = DoubleValue(_pageSetup, "PageHeight");
                snapshot.Margins = new double[] {
                    DoubleValue(_pageSetup, "TopMargin"), DoubleValue(_pageSetup, "BottomMargin"),
                    DoubleValue(_pageSetup, "LeftMargin"), DoubleValue(_pageSetup, "RightMargin"),
                    DoubleValue(_pageSetup, "HeaderDistance"), DoubleValue(_pageSetup, "FooterDistance"),
                    DoubleValue(_pageSetup, "Gutter") };
                return snapshot;
            }

            public void Apply(OfficePageSetupSnapshot source, OfficeEffectiveOrientation orientation)
            {
                ComReflection.Set(_pageSetup, "PaperSize", source.PaperSize);
                // Word's values are 0 for portrait and 1 for landscape, unlike Excel's 1 and 2.
                ComReflection.Set(_pageSetup, "Orientation", orientation == OfficeEffectiveOrientation.Landscape ? 1 : 0);
                // Width and height are written after paper size and orientation, so the exact
                // captured dimensions are what remain. Word snapshots always carry both, because
                // Capture reads them with DoubleValue.
                ComReflection.Set(_pageSetup, "PageWidth", source.PageWidth.Value);
                ComReflection.Set(_pageSetup, "PageHeight", source.PageHeight.Value);
                string[] names = new string[] { "TopMargin", "BottomMargin", "LeftMargin",
                    "RightMargin", "HeaderDistance", "FooterDistance", "Gutter" };
                for (int i = 0; i < names.Length; i++) ComReflection.Set(_pageSetup, names[i], source.Margins[i]);
            }

            public void Dispose() { ComReflection.Release(ref _pageSetup); }
        }

        /// <summary>
        /// Adapts one Excel worksheet's PageSetup. Capture keeps the raw Zoom, FitToPages and
        /// PrintArea objects in fields, and Apply writes those raw objects back rather than the
        /// snapshot's string forms. Capture must therefore run on the same instance before Apply,
        /// or nulls are written. Keeping the raw values preserves their COM type, such as Boolean
        /// false for Zoom when fit-to-pages scaling is on.
        /// </summary>
        private sealed class ExcelPageSetupUnit : IOfficePageSetupUnit
        {
            private object _pageSetup;
            private readonly int _ordinal;
            private object _zoom;
            private object _fitWide;
            private object _fitTall;
            private object _printArea;

            internal ExcelPageSetupUnit(object pageSetup, int ordinal)
            {
                if (pageSetup == null) throw new ArgumentNullException("pageSetup");
                _pageSetup = pageSetup;
                _ordinal = ordinal;
            }

            public OfficePageSetupSnapshot Capture()
            {
                _zoom = ComReflection.Get(_pageSetup, "Zoom");
                _fitWide = ComReflection.Get(_pageSetup, "FitToPagesWide");
                _fitTall = ComReflection.Get(_pageSetup, "FitToPagesTall");
                _printArea = ComReflection.Get(_pageSetup, "PrintArea");
                return new OfficePageSetupSnapshot {
                    UnitKind = "ExcelWorksheet",
                    Ordinal = _ordinal,
                    RawOrientation = IntValue(_pageSetup, "Orientation"),
                    PaperSize = IntValue(_pageSetup, "PaperSize"),
                    PageWidth = TryDoubleValue(_pageSetup, "PageWidth"),
                    PageHeight = TryDoubleValue(_pageSetup, "PageHeight"),
                    Zoom = StableValue(_zoom),
                    FitToPagesWide = StableValue(_fitWide),
                    FitToPagesTall = StableValue(_fitTall),
                    PrintArea = StableValue(_printArea) };
            }

            public void Apply(OfficePageSetupSnapshot source, OfficeEffectiveOrientation orientation)
            {
                ComReflection.Set(_pageSetup, "PaperSize", source.PaperSize);
                // Excel's PageSetup.Orientation is XlPageOrientation:
                // xlPortrait = 1, xlLandscape = 2.
                ComReflection.Set(_pageSetup, "Orientation", orientation == OfficeEffectiveOrientation.Landscape ? 2 : 1);
                ComReflection.Set(_pageSetup, "Zoom", _zoom);
                ComReflection.Set(_pageSetup, "FitToPagesWide", _fitWide);
                ComReflection.Set(_pageSetup, "FitToPagesTall", _fitTall);
                ComReflection.Set(_pageSetup, "PrintArea", _printArea);
            }

            public void Dispose() { ComReflection.Release(ref _pageSetup); }
        }

        /// <summary>
        /// Builds one unit per section with 1-based ordinals. If any section fails, the units
        /// already built are disposed before rethrowing, so no PageSetup reference is left
        /// unreleased.
        /// </summary>
        private static List<IOfficePageSetupUnit> CaptureWordPageSetups(object document)
        {
            List<IOfficePageSetupUnit> units = new List<IOfficePageSetupUnit>();
            object sections = null;
            try
            {
                sections = Stage("Read Word sections", delegate {
                    return ComReflection.Get(document, "Sections");
                });
                int count = Convert.ToInt32(ComReflection.Get(sections, "Count"));
                for (int i = 1; i <= count; i++)
                {
                    object section = null;
                    object pageSetup = null;
                    try
                    {
                        section = ComReflection.GetIndexed(sections, "Item", new object[] { i });
                        pageSetup = ComReflection.Get(section, "PageSetup");
                        units.Add(new WordPageSetupUnit(pageSetup, i));
                        // Ownership has passed to the unit; clearing the local stops the finally
                        // block from releasing a reference the unit still holds.
                        pageSetup = null;
                    }
                    finally { ComReflection.Release(ref pageSetup); ComReflection.Release(ref section); }
                }
                return units;
            }
            catch { DisposePageSetups(units); throw; }
            finally { ComReflection.Release(ref sections); }
        }

        /// <summary>
        /// Only visible sheets get units, numbered 1, 2, … among visible sheets. With sheets 1 and
        /// 3 visible, the units have ordinals 1 and 2, while ProbeExcel gives the same sheets
        /// tokens sheet:1 and sheet:3 with ordinals 0 and 1.
        /// </summary>
        private static List<IOfficePageSetupUnit> CaptureExcelPageSetups(object workbook)
        {
            List<IOfficePageSetupUnit> units = new List<IOfficePageSetupUnit>();
            object worksheets = null;
            try
            {
                worksheets = Stage("Read Excel worksheets", delegate {
                    return ComReflection.Get(workbook, "Worksheets");
                });
                int count = Convert.ToInt32(ComReflection.Get(worksheets, "Count"));
                int visibleOrdinal = 0;
                for (int i = 1; i <= count; i++)
                {
                    object sheet = null;
                    object pageSetup = null;
                    try
                    {
                        sheet = ComReflection.GetIndexed(worksheets, "Item", new object[] { i });
                        if (Convert.ToInt32(ComReflection.Get(sheet, "Visible")) != -1) continue;
                        ++visibleOrdinal;
                        pageSetup = ComReflection.Get(sheet, "PageSetup");
                        units.Add(new ExcelPageSetupUnit(pageSetup, visibleOrdinal));
                        pageSetup = null;
                    }
                    finally { ComReflection.Release(ref pageSetup); ComReflection.Release(ref sheet); }
                }
                return units;
            }
            catch { DisposePageSetups(units); throw; }
            finally { ComReflection.Release(ref worksheets); }
        }

        /// <summary>
        /// Each unit is re-applied and verified through the preserver, and the returned evidence is
        /// appended to the list Export attaches to its response. A failure is wrapped with this
        /// stage name.
        /// </summary>
        private static void PreservePageSetups(IList<IOfficePageSetupUnit> pageSetups, List<OfficePageSetupEvidence> evidence)
        {
            IList<OfficePageSetupEvidence> preservation = Stage(
                "Preserve source Office page setup",
                delegate {
                    return OfficePageSetupPreserver.ApplyAndVerify(pageSetups);
                });
            evidence.AddRange(preservation);
        }

        private static void DisposePageSetups(IEnumerable<IOfficePageSetupUnit> pageSetups)
        {
            // A null list or null entries are tolerated, so cleanup paths can call this
            // unconditionally.
            foreach (IOfficePageSetupUnit pageSetup in pageSetups ?? new IOfficePageSetupUnit[0])
            {
                if (pageSetup != null) pageSetup.Dispose();
            }
        }

        /// <summary>
        /// Counts evidence entries by UnitKind; other kinds are ignored. Example: diagnostic "
        /// queued " with two Word entries gives "queued PageSetupPreserved: WordSections=2;
        /// ExcelWorksheets=0.".
        /// </summary>
        private static string AppendPageSetupDiagnostic(
            string diagnostic,
            IList<OfficePageSetupEvidence> evidence)
        {
            string suffix = string.IsNullOrEmpty(diagnostic) ? string.Empty : diagnostic.Trim() + " ";
            int wordCount = 0;
            int excelCount = 0;
            foreach (OfficePageSetupEvidence item in evidence ?? new OfficePageSetupEvidence[0])
            {
                if (string.Equals(item.UnitKind, "WordSection", StringComparison.Ordinal)) wordCount++;
                else if (string.Equals(item.UnitKind, "ExcelWorksheet", StringComparison.Ordinal)) excelCount++;
            }
            return suffix + "PageSetupPreserved: WordSections=" + wordCount.ToString() +
                "; ExcelWorksheets=" + excelCount.ToString() + ".";
        }

        private static int IntValue(object target, string name)
        {
            // Uses the invariant culture, so string values from COM parse the same whatever the
            // worker's locale; a value that does not convert throws.
            return Convert.ToInt32(ComReflection.Get(target, name), System.Globalization.CultureInfo.InvariantCulture);
        }

        private static double DoubleValue(object target, string name)
        {
            return Convert.ToDouble(ComReflection.Get(target, name), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for a null value or for a member the COM object does not have. The missing
        /// member may be reported directly, as a COMException with one of the two codes, or wrapped
        /// in a TargetInvocationException. Any other error propagates.
        /// </summary>
        private static double? TryDoubleValue(object target, string name)
        {
            try
            {
                object value = ComReflection.Get(target, name);
                return value == null ? (double?)null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (MissingMemberException) { return null; }
            catch (COMException error)
            {
                // -2147352573 = DISP_E_MEMBERNOTFOUND, -2147352570 = DISP_E_UNKNOWNNAME.
                if (error.ErrorCode == -2147352573 || error.ErrorCode == -2147352570) return null;
                throw;
            }
            catch (TargetInvocationException error)
            {
                if (error.InnerException is MissingMemberException) return null;
                COMException inner = error.InnerException as COMException;
                if (inner != null && (inner.ErrorCode == -2147352573 || inner.ErrorCode == -2147352570)) return null;
                throw;
            }
        }

        private static string StableValue(object value)
        {
            // A null value becomes an empty string, and numbers use the invariant culture, so 0.5
            // is written "0.5" on every locale.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Office reports ActivePrinter as the queue name followed by a port suffix. The check
        /// accepts an exact trimmed, case-insensitive match, or the expected name followed by
        /// whitespace. Example: expected "Plotter" accepts "Plotter on Ne01:" but rejects "Plotter2
        /// on Ne01:", because '2' is not whitespace.
        /// </summary>
        private static void ConfirmActivePrinter(object app, string exactQueue)
        {
            string active = (Convert.ToString(ComReflection.Get(app, "ActivePrinter")) ?? string.Empty).Trim();
            string expected = (exactQueue ?? string.Empty).Trim();
            if (string.Equals(active, expected, StringComparison.OrdinalIgnoreCase)) return;
            if (active.Length > expected.Length &&
                active.StartsWith(expected, StringComparison.OrdinalIgnoreCase) &&
                char.IsWhiteSpace(active[expected.Length])) return;
            throw new InvalidOperationException(
                "Office未确认指定打印队列。期望=" + expected + "；实际=" + active);
        }

        /// <summary>
        /// The named arguments open the document read-only and invisible, without conversion
        /// prompts, a recent-files entry, a password or repair.
        /// </summary>
        private static object OpenWord(object documents, string path)
        {
            return ComReflection.InvokeNamed(documents, "Open",
                new object[] { path, false, true, false, string.Empty, false, false },
                new string[] { "FileName", "ConfirmConversions", "ReadOnly", "AddToRecentFiles",
                    "PasswordDocument", "Visible", "OpenAndRepair" });
        }

        private static object OpenExcel(object workbooks, string path)
        {
            // Positional Workbooks.Open arguments: links are not updated (0), ReadOnly true, an
            // empty password and write password, the read-only recommendation ignored, Editable
            // and Notify false, not added to the recent list, Local true; the rest are missing.
            return ComReflection.Invoke(workbooks, "Open", new object[] { path, 0, true,
                Type.Missing, string.Empty, string.Empty, true, Type.Missing,
                Type.Missing, false, false, Type.Missing, false, true, Type.Missing });
        }

        /// <summary>
        /// The manifest path is required before anything starts, so every created process can be
        /// recorded. Office processes with the matching name are snapshotted before creation for
        /// the fallback attribution. On failure, the new instance is quit strictly and released,
        /// and its process is terminated only if it was identified and is not protected. A cleanup
        /// error is thrown with the original error as its inner exception; otherwise the original
        /// error is rethrown.
        /// </summary>
        private static object Create(string progId, OfficeWorkerRequest request)
        {
            string manifestPath = request == null ? string.Empty : request.OwnedProcessManifestPath;
            if (string.IsNullOrEmpty(manifestPath))
                throw new InvalidOperationException("Owned-process manifest path is required.");
            Type type = Type.GetTypeFromProgID(progId, false);
            if (type == null) throw new InvalidOperationException(progId + " is not installed.");
            object app = null;
            OfficeProcessRecord owned = null;
            // Any ProgID not starting with "Word" is assumed to be Excel; callers pass only those
            // two.
            string processName = progId.StartsWith("Word", StringComparison.OrdinalIgnoreCase) ? "WINWORD" : "EXCEL";
            IList<OfficeProcessOwnershipEvidence> beforeCreate = CaptureOfficeProcesses(processName);
            DateTime createStartedUtc = DateTime.UtcNow;
            try
            {
                app = Activator.CreateInstance(type);
                owned = ResolveOwnedProcess(app, processName, beforeCreate, request.ProtectedOfficeProcessKeys, createStartedUtc);
                // If recording fails, the catch below still tears down the instance, so no
                // unrecorded process is left running.
                RecordOwnedProcess(owned, manifestPath);
                return app;
            }
            catch (Exception error)
            {
                Exception cleanupError = null;
                try { QuitStrict(app); }
                catch (Exception quitError) { cleanupError = quitError; }
                ComReflection.Release(ref app);
                if (owned != null && !IsProtected(owned, request.ProtectedOfficeProcessKeys))
                {
                    try { EnsureTerminated(owned); }
                    catch (Exception terminateError) { cleanupError = cleanupError ?? terminateError; }
                }
                if (cleanupError != null)
                    throw new InvalidOperationException("Office application creation/ownership recording failed and cleanup was incomplete: " + cleanupError.Message, error);
                throw;
            }
        }

        /// <summary>
        /// Tries up to 50 times, 100 ms apart (about 5 seconds). Each try resolves the
        /// application's Hwnd to a process and checks that its name is WINWORD or EXCEL. An
        /// unknown-name error on Hwnd means the property is not exposed, so the code switches to
        /// the snapshot fallback at once; every other error is retried.
        /// </summary>
        private static OfficeProcessRecord ResolveOwnedProcess(
            object app,
            string expectedProcessName,
            IList<OfficeProcessOwnershipEvidence> beforeCreate,
            IEnumerable<string> protectedKeys,
            DateTime createStartedUtc)
        {
            Exception lastError = null;
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    int processId;
                    GetWindowThreadProcessId(new IntPtr(Convert.ToInt64(ComReflection.Get(app, "Hwnd"))), out processId);
                    if (processId <= 0) throw new InvalidOperationException("Office Hwnd did not resolve to a process id.");
                    using (Process process = Process.GetProcessById(processId))
                    {
                        string processName = process.ProcessName.ToUpperInvariant();
                        if (processName != "WINWORD" && processName != "EXCEL")
                            throw new InvalidOperationException("Office Hwnd resolved to an unexpected process: " + processName);
                        // The start time is stored in UTC so it matches CaptureOfficeProcesses and
                        // the manifest line.
                        return new OfficeProcessRecord { ProcessId = processId, ProcessName = processName, StartUtc = process.StartTime.ToUniversalTime() };
                    }
                }
                catch (COMException error)
                {
                    lastError = error;
                    if (error.ErrorCode == -2147352570)
                        return ResolveUniqueNewProcessFallback(expectedProcessName, beforeCreate, protectedKeys, createStartedUtc);
                }
                catch (Exception error) { lastError = error; }
                System.Threading.Thread.Sleep(100);
            }
            throw new InvalidOperationException("Office process identity could not be recorded after 5 seconds.", lastError);
        }

        /// <summary>
        /// Compares fresh snapshots with the pre-creation one through the matcher, for up to 50
        /// tries 100 ms apart. More than one eligible new process stops at once as ambiguous,
        /// exactly one is returned, and none means wait and retry.
        /// </summary>
        private static OfficeProcessRecord ResolveUniqueNewProcessFallback(
            string expectedProcessName,
            IList<OfficeProcessOwnershipEvidence> beforeCreate,
            IEnumerable<string> protectedKeys,
            DateTime createStartedUtc)
        {
            for (int attempt = 0; attempt < 50; attempt++)
            {
                IList<OfficeProcessOwnershipEvidence> afterCreate = CaptureOfficeProcesses(expectedProcessName);
                if (OfficeProcessOwnershipMatcher.CountEligibleNewProcesses(
                    expectedProcessName,
                    beforeCreate,
                    afterCreate,
                    protectedKeys,
                    createStartedUtc) > 1)
                {
                    throw new InvalidOperationException("Office Hwnd is unavailable and multiple new Office processes were observed; ownership is ambiguous.");
                }
                OfficeProcessOwnershipEvidence process = OfficeProcessOwnershipMatcher.FindUniqueNewProcess(
                    expectedProcessName,
                    beforeCreate,
                    afterCreate,
                    protectedKeys,
                    createStartedUtc);
                if (process != null)
                {
                    return new OfficeProcessRecord
                    {
                        ProcessId = process.ProcessId,
                        ProcessName = process.ProcessName,
                        StartUtc = process.StartUtc
                    };
                }
                System.Threading.Thread.Sleep(100);
            }
            throw new InvalidOperationException("Office Hwnd is unavailable and no unique new Office process could be attributed to this worker.");
        }

        /// <summary>
        /// Processes that exit or deny access between enumeration and reading their start time are
        /// skipped rather than failing the snapshot. Each Process handle is disposed.
        /// </summary>
        private static IList<OfficeProcessOwnershipEvidence> CaptureOfficeProcesses(string expectedProcessName)
        {
            List<OfficeProcessOwnershipEvidence> snapshot = new List<OfficeProcessOwnershipEvidence>();
            foreach (Process process in Process.GetProcessesByName(expectedProcessName))
            {
                using (process)
                {
                    try
                    {
                        snapshot.Add(new OfficeProcessOwnershipEvidence(
                            process.Id,
                            process.ProcessName,
                            process.StartTime.ToUniversalTime()));
                    }
                    catch (Exception error)
                    {
                        if (!(error is InvalidOperationException || error is System.ComponentModel.Win32Exception))
                            throw;
                    }
                }
            }
            return snapshot.AsReadOnly();
        }

        /// <summary>
        /// Appends one line, "NAME|pid|ticks", as UTF-8 without a byte order mark; for example
        /// "EXCEL|4321|&lt;ticks&gt;". FileShare.Read lets readers open the manifest while it is
        /// being written.
        /// </summary>
        private static void RecordOwnedProcess(OfficeProcessRecord owned, string manifestPath)
        {
            using (FileStream stream = new FileStream(manifestPath, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine(owned.ProcessName + "|" + owned.ProcessId.ToString() + "|" + owned.StartUtc.Ticks.ToString());
            }
        }

        /// <summary>
        /// Compares ordinally and case-sensitively; with no protected keys, nothing is protected.
        /// </summary>
        private static bool IsProtected(OfficeProcessRecord owned, IEnumerable<string> protectedKeys)
        {
            foreach (string key in protectedKeys ?? new string[0])
                if (string.Equals(key, owned.Key, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Acts only if the live process still has the recorded name and start time, so a reused id
        /// is never killed. The process gets 5 seconds to exit after the earlier Quit, is then
        /// killed and given another 5 seconds; if it still runs, a TimeoutException is thrown. An
        /// ArgumentException, meaning no process with that id exists, counts as already terminated.
        /// </summary>
        private static void EnsureTerminated(OfficeProcessRecord owned)
        {
            try
            {
                using (Process process = Process.GetProcessById(owned.ProcessId))
                {
                    if (process.ProcessName.ToUpperInvariant() != owned.ProcessName || process.StartTime.ToUniversalTime() != owned.StartUtc)
                        return;
                    if (process.WaitForExit(5000)) return;
                    process.Kill();
                    if (!process.WaitForExit(5000))
                        throw new TimeoutException("Owned Office process did not exit: " + owned.ProcessId.ToString());
                }
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Unlike Quit, errors propagate, so Create can report a cleanup that did not finish.
        /// </summary>
        private static void QuitStrict(object app)
        {
            if (app == null) return;
            ComReflection.Invoke(app, "Quit", new object[0]);
        }

        /// <summary>
        /// Runs before any document is opened: the instance is hidden, alerts are suppressed and
        /// macros are force-disabled. Each property is its own stage, so a failure names the
        /// property.
        /// </summary>
        private static void Configure(object app)
        {
            Stage("Set Visible", delegate { ComReflection.Set(app, "Visible", false); });
            Stage("Set DisplayAlerts", delegate { ComReflection.Set(app, "DisplayAlerts", false); });
            Stage("Set AutomationSecurity", delegate { ComReflection.Set(app, "AutomationSecurity", ForceDisableMacros); });
        }

        private static void CloseWord(object document)
        {
            if (document == null) return;
            // SaveChanges 0 discards changes; errors are swallowed so the remaining cleanup in the
            // caller still runs.
            try { ComReflection.InvokeNamed(document, "Close", new object[] { 0 }, new string[] { "SaveChanges" }); }
            catch { }
        }

        private static void CloseExcel(object workbook)
        {
            if (workbook == null) return;
            // Positional Close arguments: SaveChanges false, no file name, RouteWorkbook false.
            // Errors are swallowed for the same cleanup reason.
            try { ComReflection.Invoke(workbook, "Close", new object[] { false, Type.Missing, false }); }
            catch { }
        }

        private static void Quit(object app)
        {
            if (app == null) return;
            // Errors are swallowed, so teardown continues to the release even if Office has
            // already gone.
            try { ComReflection.Invoke(app, "Quit", new object[0]); }
            catch { }
        }

        /// <summary>
        /// Normalizes PageSetupPolicy on the request in place, before the other checks. SourceKind
        /// must be exactly "Word" or "Excel" (ordinal, case-sensitive). An output path is required
        /// only for exports that are not interactive.
        /// </summary>
        private static void ValidateRequest(OfficeWorkerRequest request, bool requireOutput)
        {
            if (request == null) throw new ArgumentNullException("request");
            request.PageSetupPolicy = OfficePageSetupPolicy.Normalize(request.PageSetupPolicy);
            if (!File.Exists(request.SourcePath)) throw new FileNotFoundException("Office source not found.", request.SourcePath);
            if (!IsWord(request) && !string.Equals(request.SourceKind, "Excel", StringComparison.Ordinal))
                throw new InvalidOperationException("Unsupported Office source kind.");
            if (requireOutput && !IsInteractive(request) && string.IsNullOrEmpty(request.OutputPath))
                throw new InvalidOperationException("Output path is required.");
        }

        /// <summary>
        /// The queue name must match an installed printer case-insensitively; Pdf requests need no
        /// printer.
        /// </summary>
        private static void ValidatePrinter(OfficeWorkerRequest request)
        {
            if (IsPdf(request)) return;
            foreach (object printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                if (string.Equals((string)printer, request.WindowsPrinterQueue, StringComparison.OrdinalIgnoreCase)) return;
            throw new InvalidOperationException("The exact Windows printer queue is not installed: " + request.WindowsPrinterQueue);
        }

        /// <summary>
        /// SetLastError is set so Marshal.GetLastWin32Error reports the failure code below.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDefaultPrinter(string printerName);

        private static void RestoreSystemDefaultPrinter(string printerName)
        {
            // An empty saved name means the default could not be read before the run; this is
            // reported rather than skipped.
            if (string.IsNullOrEmpty(printerName)) throw new InvalidOperationException("执行前未能读取Windows默认打印机。");
            if (!SetDefaultPrinter(printerName)) throw new InvalidOperationException("SetDefaultPrinter失败，Win32=" + Marshal.GetLastWin32Error().ToString());
            // Read back after setting, so a call that reports success but did not take effect is
            // still caught.
            string actual = new System.Drawing.Printing.PrinterSettings().PrinterName;
            if (!string.Equals(actual, printerName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("恢复后默认打印机不匹配。期望=" + printerName + "；实际=" + actual);
        }

        /// <summary>
        /// Exact ordinal comparison. An ExportFormat that is neither "Pdf" nor
        /// "PrinterQueueInteractive" selects print-to-file mode.
        /// </summary>
        private static bool IsPdf(OfficeWorkerRequest request)
        {
            return string.Equals(request.ExportFormat, "Pdf", StringComparison.Ordinal);
        }

        private static bool IsInteractive(OfficeWorkerRequest request)
        {
            return string.Equals(request.ExportFormat, "PrinterQueueInteractive", StringComparison.Ordinal);
        }

        private static bool IsWord(OfficeWorkerRequest request)
        {
            return string.Equals(request.SourceKind, "Word", StringComparison.Ordinal);
        }

        private static OfficeWorkerResponse Success(List<OfficeWorkerPage> pages, string diagnostic)
        {
            // Pages is the list passed in, and ResultKind is left for the caller to set.
            return new OfficeWorkerResponse { Success = true, Diagnostic = diagnostic, Pages = pages };
        }

        /// <summary>
        /// Polls every 200 ms until the file exists and is non-empty. The do-while checks at least
        /// once even when the timeout has already passed. On timeout it returns without error,
        /// leaving the verdict to the caller.
        /// </summary>
        private static void WaitForOutput(string path, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            do
            {
                if (File.Exists(path) && new FileInfo(path).Length > 0) return;
                System.Threading.Thread.Sleep(200);
            }
            while (DateTime.UtcNow < deadline);
        }

        /// <summary>
        /// Wraps any exception as "&lt;name&gt; failed." with the original as its inner exception,
        /// so a COM failure says which step it came from.
        /// </summary>
        private static T Stage<T>(string name, Func<T> action)
        {
            try { return action(); }
            catch (Exception error) { throw new InvalidOperationException(name + " failed.", error); }
        }

        /// <summary>
        /// The same wrapping for steps that return no value.
        /// </summary>
        private static void Stage(string name, Action action)
        {
            try { action(); }
            catch (Exception error) { throw new InvalidOperationException(name + " failed.", error); }
        }
    }
}
