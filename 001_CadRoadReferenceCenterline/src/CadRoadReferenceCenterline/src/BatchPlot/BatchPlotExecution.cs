/*
 * Runs a batch after the wizard has planned it. PrepareRecognizedFrames turns the frames into a
 * preflight result, which holds finished skip and failure results plus ready tasks. Execute then
 * plots the ready tasks one by one through caller-supplied delegates, or ExecutePrinterQueue hands
 * them all to a submitter; both put the preflight results first. The execution task, settings and
 * package classes take snapshots of frames, options and output settings for the multi-sheet
 * writer. The run log, runtime trace and temporary log write diagnostics so that listed file
 * errors do not stop plotting. AutoCadBackgroundPlotScope switches BACKGROUNDPLOT to 0 and
 * restores the earlier value on dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public enum BatchPlotTaskStatus
    {
        Pending,
        Success,
        Failed,
        Skipped
    }

    public enum BatchPlotCompletionKind
    {
        None,
        FileCreated,
        SubmittedToPrinter
    }

    /// <summary>Checks the frames before plotting, then plots each ready one through the given output route.</summary>
    public static class BatchPlotBatchRunner
    {
        public static BatchPlotPreflightResult PrepareRecognizedFrames(IList<BatchPlotFrame> frames)
        {
            if (frames == null) throw new ArgumentNullException("frames");
            var preflight = new BatchPlotPreflightResult();
            for (int index = 0; index < frames.Count; index++)
            {
                BatchPlotFrame frame = frames[index];
                // The sequence is the 1-based position in the input list and counts skipped and
                // failed frames too, so ready tasks can have gaps; for frames [excluded, ready]
                // the only ready task has sequence 2.
                int sequence = index + 1;
                try
                {
                    // A null frame is caught below and becomes a Failed result with a null Frame.
                    if (frame == null) throw new InvalidOperationException("图框为空。");
                    frame.Validate();
                    if (!frame.Print)
                    {
                        preflight.Results.Add(Result(frame, sequence, BatchPlotTaskStatus.Skipped, string.Empty, "图框未纳入打印。"));
                        continue;
                    }
                    var file = new FileInfo(frame.DrawingPath);
                    if (!file.Exists) throw new FileNotFoundException("图纸不存在：" + frame.DrawingPath);
                    // The stamp check runs only when a recognised length or write time was
                    // recorded; a frame with both at zero or default is not checked, while any
                    // difference in length or UTC write time makes it Skipped rather than Failed.
                    if ((frame.SourceFileLength != 0 || frame.SourceLastWriteTimeUtc != default(DateTime))
                        && (file.Length != frame.SourceFileLength || file.LastWriteTimeUtc != frame.SourceLastWriteTimeUtc))
                    {
                        preflight.Results.Add(Result(frame, sequence, BatchPlotTaskStatus.Skipped, string.Empty,
                            "图纸在识别后已修改，请重新识别：" + frame.DrawingPath));
                        continue;
                    }
                    preflight.ReadyTasks.Add(new BatchPlotPreparedTask { Frame = frame, Sequence = sequence });
                }
                catch (Exception exception)
                {
                    // Cancellation and the other fatal types abort the whole batch; any other
                    // error only marks this frame Failed.
                    if (IsFatal(exception)) throw;
                    preflight.Results.Add(Result(frame, sequence, BatchPlotTaskStatus.Failed, string.Empty, exception.Message));
                }
            }
            return preflight;
        }

        /// <summary>One output file per ready frame.</summary>
        public static BatchPlotBatchResult Execute(
            BatchPlotPreflightResult preflight,
            Func<BatchPlotPreparedTask, string> targetFor,
            Action<BatchPlotFrame, string> plot,
            Action<int, int, string> reportProgress)
        {
            if (preflight == null) throw new ArgumentNullException("preflight");
            if (targetFor == null) throw new ArgumentNullException("targetFor");
            if (plot == null) throw new ArgumentNullException("plot");
            // Preflight results are copied in first, so the final order is preflight skips and
            // failures, then ready tasks in their order.
            var results = new List<BatchPlotTaskResult>(preflight.Results);
            int total = preflight.ReadyTasks.Count;
            for (int index = 0; index < total; index++)
            {
                BatchPlotPreparedTask task = preflight.ReadyTasks[index];
                // The target stays empty when targetFor throws, so a failed result records only a
                // target that was actually obtained.
                string target = string.Empty;
                try
                {
                    target = targetFor(task);
                    // The progress index counts the tasks started before this one, starting at 0;
                    // reportProgress is optional, and a final total/total report follows the loop.
                    if (reportProgress != null) reportProgress(index, total, "正在打印 " + Path.GetFileName(target));
                    plot(task.Frame, target);
                    // Success is recorded as FileCreated as soon as the plot delegate returns
                    // without throwing.
                    results.Add(new BatchPlotTaskResult
                    {
                        Frame = task.Frame,
                        Sequence = task.Sequence,
                        OutputPath = target,
                        Status = BatchPlotTaskStatus.Success,
                        CompletionKind = BatchPlotCompletionKind.FileCreated,
                        Message = "输出成功。"
                    });
                }
                catch (Exception exception)
                {
                    if (IsFatal(exception)) throw;
                    // A BatchPlotSkipException marks the frame Skipped; any other non-fatal
                    // exception marks it Failed with the exception message.
                    results.Add(Result(task.Frame, task.Sequence,
                        exception is BatchPlotSkipException ? BatchPlotTaskStatus.Skipped : BatchPlotTaskStatus.Failed,
                        target, exception.Message));
                }
            }
            if (reportProgress != null) reportProgress(total, total, "已处理 " + total + " / " + total);
            return new BatchPlotBatchResult(results);
        }

        /// <summary>All ready frames to the matched Windows printer queue.</summary>
        public static BatchPlotBatchResult ExecutePrinterQueue(
            BatchPlotPreflightResult preflight,
            string windowsPrinterQueue,
            IBatchPlotQueueBatchSubmitter submitter,
            Action<BatchPlotQueueTelemetry> telemetry,
            Action<int, int, string> reportProgress)
        {
            if (preflight == null) throw new ArgumentNullException("preflight");
            if (submitter == null) throw new ArgumentNullException("submitter");
            // A null, empty or whitespace-only queue name is refused before anything reaches the
            // submitter, even when no task is ready.
            if (string.IsNullOrEmpty(windowsPrinterQueue) || windowsPrinterQueue.Trim().Length == 0)
                throw new InvalidOperationException("未匹配 Windows 打印队列，不能提交。");
            // With no ready tasks the submitter is not called and only the preflight results are
            // returned.
            if (preflight.ReadyTasks.Count == 0) return new BatchPlotBatchResult(preflight.Results);
            BatchPlotBatchResult submitted = submitter.SubmitBatch(preflight.ReadyTasks, telemetry, reportProgress);
            return new BatchPlotBatchResult(preflight.Results.Concat(submitted.Results));
        }

        private static BatchPlotTaskResult Result(BatchPlotFrame frame, int sequence, BatchPlotTaskStatus status, string outputPath, string message)
        {
            return new BatchPlotTaskResult
            {
                Frame = frame,
                Sequence = sequence,
                OutputPath = outputPath,
                Status = status,
                CompletionKind = BatchPlotCompletionKind.None,
                Message = message
            };
        }

        private static bool IsFatal(Exception exception)
        {
            // These exceptions are rethrown instead of recorded; OperationCanceledException is
            // among them, so a cancelled batch stops rather than being reported as a failed frame.
            return exception is OperationCanceledException || exception is OutOfMemoryException
                || exception is StackOverflowException || exception is AccessViolationException
                || exception is AppDomainUnloadedException || exception is BadImageFormatException;
        }
    }

    /// <summary>A frame ready for the multi-sheet writer, flattened.</summary>
    public sealed class BatchPlotExecutionTask
    {
        public BatchPlotExecutionTask(BatchPlotPreparedTask task)
        {
            // Values are copied when the task is built, so later changes to the frame do not
            // affect it; Sequence is widened to long.
            if (task == null || task.Frame == null) throw new ArgumentNullException("task");
            Sequence = task.Sequence;
            DrawingPath = task.Frame.DrawingPath;
            SpaceName = task.Frame.SpaceName;
            EntityHandle = task.Frame.EntityHandle;
            MinX = task.Frame.MinX;
            MinY = task.Frame.MinY;
            MaxX = task.Frame.MaxX;
            MaxY = task.Frame.MaxY;
        }

        public long Sequence { get; private set; }
        public string DrawingPath { get; private set; }
        public string SpaceName { get; private set; }
        public string EntityHandle { get; private set; }
        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
    }

    /// <summary>The verified output settings frozen for one execution.</summary>
    public sealed class BatchPlotExecutionOutputSettings
    {
        private readonly BatchPlotOutputSettings _settings;

        public BatchPlotExecutionOutputSettings(BatchPlotOutputSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Copying on entry here and again in ToMutableCopy means neither the caller's object
            // nor any returned copy can change the seven frozen values.
            _settings = Copy(settings);
        }

        /// <summary>Only a verified PDF file output writes several sheets into one file.</summary>
        public bool SupportsMultiPageFile
        {
            get
            {
                // Both conditions must hold: the destination is file output and the output kind is
                // a PDF file.
                return _settings.DestinationKind == BatchPlotDestinationKind.FileOutput
                    && _settings.OutputKind == BatchPlotOutputKind.PdfFile;
            }
        }

        public BatchPlotOutputSettings ToMutableCopy()
        {
            return Copy(_settings);
        }

        private static BatchPlotOutputSettings Copy(BatchPlotOutputSettings settings)
        {
            return new BatchPlotOutputSettings
            {
                DeviceName = settings.DeviceName,
                CanonicalMediaName = settings.CanonicalMediaName,
                ColorDependentStyleSheetName = settings.ColorDependentStyleSheetName,
                OutputKind = settings.OutputKind,
                OutputExtension = settings.OutputExtension,
                DestinationKind = settings.DestinationKind,
                WindowsPrinterQueue = settings.WindowsPrinterQueue
            };
        }
    }

    /// <summary>What the multi-sheet writer needs: the ready frames, their file groups and the frozen settings.</summary>
    public sealed class BatchPlotExecutionPackage
    {
        public BatchPlotExecutionPackage(
            IList<BatchPlotPreparedTask> tasks,
            PdfOutputPlanResult outputPlan,
            BatchPlotSessionOptions options,
            BatchPlotOutputSettings outputSettings)
        {
            if (tasks == null) throw new ArgumentNullException("tasks");
            if (outputPlan == null) throw new ArgumentNullException("outputPlan");
            if (options == null) throw new ArgumentNullException("options");
            Tasks = tasks.Select(x => new BatchPlotExecutionTask(x)).ToList().AsReadOnly();
            OutputPlan = outputPlan;
            // The package keeps options.Clone() rather than the wizard's own instance.
            Options = options.Clone();
            // A null outputSettings throws ArgumentNullException here, named "settings", from the
            // settings constructor.
            OutputSettings = new BatchPlotExecutionOutputSettings(outputSettings);
        }

        public IList<BatchPlotExecutionTask> Tasks { get; private set; }
        public PdfOutputPlanResult OutputPlan { get; private set; }
        public BatchPlotSessionOptions Options { get; private set; }
        public BatchPlotExecutionOutputSettings OutputSettings { get; private set; }
    }

    /// <summary>
    /// The log of one wizard execution: a header, one line per stage and the final report, written as it goes to
    /// a file in the output folder (the temporary folder when none is chosen). A failed write never stops the run;
    /// it is kept in <see cref="LastError"/>.
    /// </summary>
    public sealed class BatchPlotRunLog : IDisposable
    {
        private bool _ended;

        private BatchPlotRunLog(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
        public string LastError { get; private set; }

        public static BatchPlotRunLog Start(string outputDirectory, bool interactive, string destinationKind, string deviceName, string printerQueue)
        {
            // A null, empty or whitespace output folder sends the log to the system temporary
            // folder.
            string directory = string.IsNullOrEmpty(outputDirectory) || outputDirectory.Trim().Length == 0
                ? System.IO.Path.GetTempPath()
                : outputDirectory.Trim();
            // The file name carries local time to the millisecond, so runs started in different
            // milliseconds get different files.
            string name = "批量打印日志_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".log";
            var log = new BatchPlotRunLog(System.IO.Path.Combine(directory, name));
            // The header is written at once, so a folder that cannot be written already sets
            // LastError before Start returns.
            log.Append("RUN_STARTED\tInteractive=" + interactive + "\tDestination=" + destinationKind
                + "\tDevice=" + (deviceName ?? string.Empty) + "\tQueue=" + (printerQueue ?? string.Empty));
            return log;
        }

        public void Stage(string stage, string code, string path, string identity, string message)
        {
            // Fields are tab-separated and nulls concatenate as empty text.
            Append(stage + "\t" + code + "\t" + path + "\t" + identity + "\t" + message);
        }

        public void End(string code, string message)
        {
            // Only the first End writes a line; after Dispose, End writes nothing.
            if (_ended) return;
            _ended = true;
            Append("END\t" + code + "\t" + message);
        }

        public void AppendReport(string report)
        {
            Append(report ?? string.Empty);
        }

        public void Dispose()
        {
            // Dispose only blocks a later END line; no file handle is held, because each Append
            // opens and closes the file.
            _ended = true;
        }

        private void Append(string line)
        {
            // After the first failed write every later line is dropped, and Path has already been
            // cleared, so callers see an empty path.
            if (LastError != null) return;
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // Every line starts with a time stamp; a CR becomes a space and each LF starts a
                // tab-indented continuation, so "a\r\nb" is written as "a " and then "\tb".
                File.AppendAllText(Path, DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "\t"
                    + line.Replace("\r", " ").Replace("\n", Environment.NewLine + "\t") + Environment.NewLine);
            }
            catch (Exception exception)
            {
                // Exception types other than these five are rethrown instead of being stored in
                // LastError.
                if (!(exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException
                    || exception is NotSupportedException || exception is System.Security.SecurityException)) throw;
                LastError = exception.Message;
                Path = string.Empty;
            }
        }
    }

    /// <summary>Diagnostic lines of recognition and plotting (logs\batchplot-runtime.log in the plug-in's folder).</summary>
    public static class BatchPlotRuntimeTrace
    {
        private static readonly object SyncRoot = new object();

        public static void Write(string marker, string message)
        {
            try
            {
                // The trace goes to CadRoadReferenceCenterline\logs under the user's application
                // data folder.
                string directory = System.IO.Path.Combine(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadRoadReferenceCenterline"), "logs");
                Directory.CreateDirectory(directory);
                string line = marker + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " " + (message ?? string.Empty).Replace("\r", " ").Replace("\n", " ") + Environment.NewLine;
                // The lock serialises appends from threads in this process only.
                lock (SyncRoot)
                {
                    File.AppendAllText(System.IO.Path.Combine(directory, "batchplot-runtime.log"), line);
                }
            }
            catch
            {
                // Diagnostics must never control plotting.
            }
        }
    }

    /// <summary>Gives an action a temporary log file and deletes it afterwards.</summary>
    public static class BatchPlotTemporaryLog
    {
        public static void Run(Action<string> run)
        {
            if (run == null) throw new ArgumentNullException("run");
            // A GUID in "N" form (32 hex digits) makes each temporary name unique; this method
            // creates no file itself.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cadroad-batchplot-" + Guid.NewGuid().ToString("N") + ".log");
            try
            {
                run(path);
            }
            finally
            {
                // Deletion runs even when run throws; IO and access errors while deleting are
                // ignored, so they never replace an exception from run.
                try { if (File.Exists(path)) File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Turns background plotting off for the scope (queue jobs must be submitted in the foreground) and restores it.</summary>
    public static class AutoCadBackgroundPlotScope
    {
        public static IDisposable Enter(Action<string> warning)
        {
            // The previous value is kept as the object that was read, so it can be restored
            // unchanged.
            object previous = AcadApplication.GetSystemVariable("BACKGROUNDPLOT");
            // Zero is passed as a short for this integer system variable.
            AcadApplication.SetSystemVariable("BACKGROUNDPLOT", (short)0);
            return new Scope(previous, warning);
        }

        private sealed class Scope : IDisposable
        {
            private readonly object _previous;
            private readonly Action<string> _warning;
            private bool _disposed;

            public Scope(object previous, Action<string> warning)
            {
                _previous = previous;
                _warning = warning;
            }

            public void Dispose()
            {
                // A second Dispose does nothing, so the value is restored at most once.
                if (_disposed) return;
                _disposed = true;
                try
                {
                    // A failed restore goes to the optional warning delegate instead of being
                    // thrown, so disposing in a finally block does not hide the original
                    // exception.
                    AcadApplication.SetSystemVariable("BACKGROUNDPLOT", _previous);
                }
                catch (Exception exception)
                {
                    if (_warning != null) _warning("BACKGROUNDPLOT 恢复失败：" + exception.Message);
                }
            }
        }
    }
}
