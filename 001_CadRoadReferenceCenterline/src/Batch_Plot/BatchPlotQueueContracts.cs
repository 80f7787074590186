/*
 * Contracts for sending prepared frames to a plot queue. A factory opens a file session from its
 * first frame, and the session takes frames through Submit until disposed. Separate status
 * interfaces expose whether it is unsafe for the next item and a queue job id. The batch submitter
 * and the multi-sheet writer return a BatchPlotBatchResult and report progress through a callback.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public interface IBatchPlotQueueFileSession : IDisposable
    {
        void Submit(BatchPlotFrame frame);
    }

    public interface IBatchPlotQueueFileSessionStatus
    {
        bool IsUnsafeForNextItem { get; }
        string UnsafeReason { get; }
    }

    public interface IBatchPlotQueueFileSessionReceiptStatus
    {
        int QueueJobId { get; }
    }

    public interface IBatchPlotQueueFileSessionFactory
    {
        IBatchPlotQueueFileSession Open(BatchPlotFrame firstFrame, Action<BatchPlotQueueTelemetry> telemetry);
    }

    public interface IBatchPlotQueueBatchSubmitter
    {
        BatchPlotBatchResult SubmitBatch(IList<BatchPlotPreparedTask> tasks, Action<BatchPlotQueueTelemetry> telemetry, Action<int, int, string> reportProgress);
    }

    public interface IBatchPlotMultiSheetWriter
    {
        BatchPlotBatchResult Write(BatchPlotExecutionPackage package, Action<int, int, string> reportProgress);
    }
}
