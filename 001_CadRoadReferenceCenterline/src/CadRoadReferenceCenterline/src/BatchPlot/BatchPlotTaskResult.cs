/*
 * Holds batch-plot outcomes. A prepared task and a per-row result each carry a frame and a
 * Sequence number. A preflight result groups the tasks that are ready and the results already
 * decided. The batch result replaces null results with failed placeholders, sorts the rows stably
 * by Sequence, counts them by status and formats a text report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public sealed class BatchPlotPreparedTask
    {
        public BatchPlotFrame Frame { get; set; }
        public int Sequence { get; set; }
    }

    public sealed class BatchPlotTaskResult
    {
        public BatchPlotFrame Frame { get; set; }

        /// <summary>
        /// The row's position in the batch; results are ordered by it.
        /// </summary>
        public int Sequence { get; set; }

        public string OutputPath { get; set; }
        public BatchPlotTaskStatus Status { get; set; }
        public string Message { get; set; }
        public BatchPlotCompletionKind CompletionKind { get; set; }
    }

    public sealed class BatchPlotPreflightResult
    {
        public BatchPlotPreflightResult()
        {
            ReadyTasks = new List<BatchPlotPreparedTask>();
            Results = new List<BatchPlotTaskResult>();
        }

        /// <summary>
        /// Both lists are created in the constructor and have private setters, so callers fill
        /// these same lists.
        /// </summary>
        public IList<BatchPlotPreparedTask> ReadyTasks { get; private set; }
        public IList<BatchPlotTaskResult> Results { get; private set; }
    }

    public sealed class BatchPlotBatchResult
    {
        public BatchPlotBatchResult(IEnumerable<BatchPlotTaskResult> results)
        {
            var ordered = new List<BatchPlotTaskResult>();
            // A null collection is treated as empty.
            foreach (BatchPlotTaskResult result in results ?? new BatchPlotTaskResult[0])
            {
                // A null entry becomes a failed row with Sequence int.MaxValue, so it sorts after
                // the real rows.
                ordered.Add(result ?? new BatchPlotTaskResult
                {
                    Sequence = int.MaxValue,
                    Status = BatchPlotTaskStatus.Failed,
                    Message = "结果项为空。"
                });
            }
            // Restore batch order by each row's position.
            StableSortBySequence(ordered);
            Results = ordered;
        }

        public IList<BatchPlotTaskResult> Results { get; private set; }
        /// <summary>
        /// Each count scans Results again on every read.
        /// </summary>
        public int SuccessCount { get { return Count(BatchPlotTaskStatus.Success); } }
        public int FailedCount { get { return Count(BatchPlotTaskStatus.Failed); } }
        public int SkippedCount { get { return Count(BatchPlotTaskStatus.Skipped); } }

        public string ToReportText()
        {
            var builder = new StringBuilder();
            builder.AppendLine("批量打印结果");
            builder.AppendLine("成功: " + SuccessCount);
            builder.AppendLine("失败: " + FailedCount);
            builder.AppendLine("跳过: " + SkippedCount);
            builder.AppendLine();
            builder.AppendLine("详细结果:");
            foreach (BatchPlotTaskResult result in Results)
            {
                // This guards against null entries that reach Results after construction; such a
                // row is reported as failed.
                BatchPlotTaskResult safeResult = result ?? new BatchPlotTaskResult
                {
                    Status = BatchPlotTaskStatus.Failed,
                    Message = "结果项为空。"
                };
                // A missing frame prints empty file, layout and handle fields.
                BatchPlotFrame frame = safeResult.Frame ?? new BatchPlotFrame();
                builder.AppendLine("[" + StatusText(safeResult) + "] 文件=" + Safe(frame.DrawingPath) +
                    "; 布局=" + Safe(frame.SpaceName) + "; Handle=" + Safe(frame.EntityHandle) +
                    "; 输出=" + Safe(safeResult.OutputPath) + "; 完成=" + safeResult.CompletionKind +
                    "; 信息=" + Safe(safeResult.Message));
            }
            return builder.ToString();
        }

        private int Count(BatchPlotTaskStatus status)
        {
            int count = 0;
            foreach (BatchPlotTaskResult result in Results)
            {
                if (result != null && result.Status == status) count++;
            }
            return count;
        }

        private static string StatusText(BatchPlotTaskResult result)
        {
            // A row submitted to a printer gets the "submitted to print queue" label, whatever its
            // Status.
            if (result.CompletionKind == BatchPlotCompletionKind.SubmittedToPrinter) return "已提交打印队列";
            switch (result.Status)
            {
                case BatchPlotTaskStatus.Success: return "成功";
                case BatchPlotTaskStatus.Failed: return "失败";
                case BatchPlotTaskStatus.Skipped: return "跳过";
                // Any other status prints as pending.
                default: return "待执行";
            }
        }

        private static string Safe(string value)
        {
            return value ?? string.Empty;
        }

        private static int CompareBySequence(BatchPlotTaskResult first, BatchPlotTaskResult second)
        {
            if (ReferenceEquals(first, second)) return 0;
            // Null rows sort after non-null ones.
            if (first == null) return 1;
            if (second == null) return -1;
            return first.Sequence.CompareTo(second.Sequence);
        }

        /// <summary>
        /// Insertion sort by Sequence that keeps rows with equal Sequence in
        /// their original order.
        /// </summary>
        private static void StableSortBySequence(List<BatchPlotTaskResult> results)
        {
            for (int index = 1; index < results.Count; index++)
            {
                BatchPlotTaskResult row = results[index];
                int position = index;
                // Rows shift only while the predecessor is strictly greater, so equal sequences
                // stay in order. Example: with [2, 1a, 1b], 1a moves to the front, giving [1a, 2,
                // 1b]. Then 1b passes 2 and stops behind 1a, giving [1a, 1b, 2].
                while (position > 0 && CompareBySequence(results[position - 1], row) > 0)
                {
                    results[position] = results[position - 1];
                    position--;
                }
                results[position] = row;
            }
        }
    }
}
