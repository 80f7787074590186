/*
 * Carries out a validated plan through an injected exporter and PDF merger, producing one task
 * result per item. Execute rejects plans that carry errors, then walks the groups in order. It
 * sends merger groups to ExecuteCombined and all other groups to ExecuteSingle, with one shared
 * result list passed into both. Both helpers add results only after their work has fully
 * succeeded. When a group throws, Execute records a Failed result for each of its items and moves
 * on, so one bad group does not stop later ones. Progress is reported after every group, whether
 * it succeeded or failed.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// One Office document task result.
    /// </summary>
    public sealed class OfficeDocumentTaskResult
    {
        /// <summary>
        /// Null path and message become empty strings; the completion kind defaults to None.
        /// </summary>
        internal OfficeDocumentTaskResult(
            BatchPrintItem item,
            BatchPlotTaskStatus status,
            string outputPath,
            string message,
            BatchPlotCompletionKind completionKind
                = BatchPlotCompletionKind.None)
        {
            Item = item;
            Status = status;
            OutputPath = outputPath ?? string.Empty;
            Message = message ?? string.Empty;
            CompletionKind = completionKind;
        }

        public BatchPrintItem Item { get; private set; }

        public BatchPlotTaskStatus Status { get; private set; }

        public string OutputPath { get; private set; }

        public string Message { get; private set; }

        public BatchPlotCompletionKind CompletionKind { get; private set; }
    }

    /// <summary>
    /// Office document batch output result.
    /// </summary>
    public sealed class OfficeDocumentBatchResult
    {
        internal OfficeDocumentBatchResult(IList<OfficeDocumentTaskResult> results)
        {
            Results = new System.Collections.ObjectModel
                .ReadOnlyCollection<OfficeDocumentTaskResult>(results);
        }

        public System.Collections.ObjectModel
            .ReadOnlyCollection<OfficeDocumentTaskResult> Results
        {
            get; private set;
        }
    }

    /// <summary>
    /// Executes a validated mixed output plan through an injected Office/PDF
    /// boundary.
    /// </summary>
    public static class OfficeDocumentBatchCoordinator
    {
        /// <summary>
        /// merger may be null and is only checked when a combined group runs, where it makes that
        /// group fail; progress is optional.
        /// </summary>
        public static OfficeDocumentBatchResult Execute(
            MixedBatchPrintPlanResult plan,
            DocumentExportPolicy policy,
            IDocumentPdfExporter exporter,
            IPdfMerger merger,
            Action<int, int, string> progress)
        {
            if (plan == null) { throw new ArgumentNullException("plan"); }
            if (!plan.IsSuccess)
            {
                throw new InvalidOperationException("Office输出计划未通过校验。");
            }
            if (policy == null) { throw new ArgumentNullException("policy"); }
            if (exporter == null) { throw new ArgumentNullException("exporter"); }

            List<OfficeDocumentTaskResult> results =
                new List<OfficeDocumentTaskResult>();
            int completed = 0;
            foreach (MixedBatchPrintPlanGroup group in plan.Groups)
            {
                try
                {
                    if (group.RequiresPdfMerger)
                    {
                        ExecuteCombined(
                            group,
                            policy,
                            exporter,
                            merger,
                            results);
                    }
                    else
                    {
                        ExecuteSingle(group, policy, exporter, results);
                    }
                }
                catch (Exception exception)
                {
                    // Because the helpers add nothing until they succeed, a failing group has no
                    // earlier Success entries, and each of its items ends up with exactly one
                    // result.
                    foreach (BatchPrintItem item in group.Items)
                    {
                        results.Add(new OfficeDocumentTaskResult(
                            item,
                            BatchPlotTaskStatus.Failed,
                            string.Empty,
                            "Office输出失败：" + exception.Message,
                            BatchPlotCompletionKind.None));
                    }
                }
                finally
                {
                    // Runs in finally so the count advances for failed groups too; the callback
                    // receives completed and total group counts plus a message.
                    completed++;
                    if (progress != null)
                    {
                        progress(
                            completed,
                            plan.Groups.Count,
                            "已处理Office输出组 " + completed
                            + " / " + plan.Groups.Count);
                    }
                }
            }
            return new OfficeDocumentBatchResult(results);
        }

        /// <summary>
        /// Expects exactly one item, which the planner guarantees for non-merger groups.
        /// </summary>
        private static void ExecuteSingle(
            MixedBatchPrintPlanGroup group,
            DocumentExportPolicy policy,
            IDocumentPdfExporter exporter,
            IList<OfficeDocumentTaskResult> results)
        {
            if (group.Items.Count != 1)
            {
                throw new InvalidOperationException("单文档输出组必须且只能包含一个Office文件。");
            }
            BatchPrintItem item = group.Items[0];
            // Printer queue mode passes an empty output path and treats anything other than a
            // SubmittedToPrinter confirmation as a failure of the group.
            if (policy.Format == DocumentExportFormat.PrinterQueueInteractive)
            {
                DocumentExportResult queueResult = exporter.Export(
                    item.Source,
                    policy,
                    string.Empty);
                if (queueResult.CompletionKind
                    != DocumentExportCompletionKind.SubmittedToPrinter)
                {
                    throw new InvalidOperationException("交互打印队列未确认接收任务。");
                }
                // No file is produced, so the output path stays empty and the message records the
                // source, queue and queue job id for manual follow-up.
                results.Add(new OfficeDocumentTaskResult(
                    item,
                    BatchPlotTaskStatus.Success,
                    string.Empty,
                    "Source=" + item.Source.FullPath
                    + "; Queue=" + policy.WindowsPrinterQueue
                    + "; QueueJobId=" + queueResult.QueueJobId
                    + "; Completion=SubmittedToPrinter；请在打印队列预览中人工保存。",
                    BatchPlotCompletionKind.SubmittedToPrinter));
                return;
            }
            // The exporter writes to a temporary path supplied by BatchPlotAtomicFileOutput.Write
            // for the group's target. The path that call returns is recorded as the output.
            string output = BatchPlotAtomicFileOutput.Write(
                group.TargetPath,
                policy.OutputExtension,
                delegate(string temporary)
                {
                    exporter.Export(item.Source, policy, temporary);
                });
            results.Add(new OfficeDocumentTaskResult(
                item,
                BatchPlotTaskStatus.Success,
                output,
                "Office文档输出成功。",
                BatchPlotCompletionKind.FileCreated));
        }

        private static void ExecuteCombined(
            MixedBatchPrintPlanGroup group,
            DocumentExportPolicy policy,
            IDocumentPdfExporter exporter,
            IPdfMerger merger,
            IList<OfficeDocumentTaskResult> results)
        {
            // Rechecks format and merger availability at execution time, since the plan only
            // recorded what the options claimed.
            if (policy.Format != DocumentExportFormat.PdfFixedFormat)
            {
                throw new InvalidOperationException("打印机文件不能合并为PDF。");
            }
            if (merger == null || !merger.IsAvailable)
            {
                throw new InvalidOperationException("PDF合并器不可用。");
            }
            List<string> temporarySources = new List<string>();
            Exception failure = null;
            string output = string.Empty;
            try
            {
                foreach (BatchPrintItem item in group.Items)
                {
                    // Each item gets its own uniquely named PDF in the system temp folder. The
                    // path is listed before exporting so that cleanup also removes partial output
                    // from a failed export.
                    string temporary = Path.Combine(
                        Path.GetTempPath(),
                        "cad-office-merge-" + Guid.NewGuid().ToString("N") + ".pdf");
                    temporarySources.Add(temporary);
                    exporter.Export(item.Source, policy, temporary);
                    // A missing or zero-length file counts as a failed export, even if the
                    // exporter returned normally.
                    if (!File.Exists(temporary)
                        || new FileInfo(temporary).Length == 0)
                    {
                        throw new IOException("Office导出未产生有效PDF。");
                    }
                }
                // The temporary PDFs are merged in group order, which follows the items' Sequence
                // order.
                output = BatchPlotAtomicFileOutput.Write(
                    group.TargetPath,
                    ".pdf",
                    delegate(string temporary)
                    {
                        merger.Merge(temporarySources, temporary);
                    });
            }
            catch (Exception exception)
            {
                // The exception is held rather than rethrown so that the temporary files are
                // deleted first.
                failure = exception;
            }
            finally
            {
                foreach (string temporary in temporarySources)
                {
                    try
                    {
                        if (File.Exists(temporary)) { File.Delete(temporary); }
                    }
                    catch (Exception cleanup)
                    {
                        // If nothing failed before, a cleanup error alone fails the group even
                        // though the merged output was written. Otherwise the message combines
                        // both errors and the earlier failure becomes the inner exception, so
                        // several cleanup errors nest.
                        failure = failure == null
                            ? new IOException(
                                "Office合并临时PDF清理失败：" + cleanup.Message,
                                cleanup)
                            : new IOException(
                                "Office输出失败且临时PDF清理失败：" + cleanup.Message
                                + "；原始失败：" + failure.Message,
                                failure);
                    }
                }
            }
            if (failure != null) { throw failure; }
            // Every item of the group shares the one merged output path.
            foreach (BatchPrintItem item in group.Items)
            {
                results.Add(new OfficeDocumentTaskResult(
                    item,
                    BatchPlotTaskStatus.Success,
                    output,
                    "Office文档已合并输出。",
                    BatchPlotCompletionKind.None));
            }
        }
    }
}
