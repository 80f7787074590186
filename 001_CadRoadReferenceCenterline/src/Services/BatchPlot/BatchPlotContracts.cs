namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// 队列提交阶段的机器可读遥测
    /// </summary>
    public sealed class BatchPlotQueueTelemetry
    {
        public BatchPlotFrame Frame { get; set; }
        public string Stage { get; set; }
        public string Code { get; set; }
        public long ElapsedMilliseconds { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// PC3 页面失败之后的保守结果分类。
    /// </summary>
    public static class BatchPlotQueueFailureDisposition
    {
        public static string ForPage(int pageIndex, int failedPageIndex)
        {
            if (pageIndex < 0)
            {
                throw new System.ArgumentOutOfRangeException("pageIndex");
            }
            // Every page up to and including the failed one may have reached the queue; later
            // pages were not sent. Example: with failure at 2, pages 0–2 are
            // PartialSubmissionUnknown and page 3 onwards NotAttempted. A negative failed index
            // marks every page unknown.
            return failedPageIndex < 0 || pageIndex <= failedPageIndex
                ? "PartialSubmissionUnknown"
                : "NotAttempted";
        }
    }
    /// <summary>
    /// PC3 副本数量契约（来自同一 PC3 的 PlotCopies）。
    /// </summary>
    public static class BatchPlotQueueCopies
    {
        /// <summary>
        /// 检查一份 PC3 声明的副本数是否在 SetNumberOfCopies 允许的正整数范围内，
        /// 越界则拒绝，调用方绝不可静默改写 PC3 的副本数。
        /// </summary>
        /// <param name="copies">PC3 可打印对象报告的副本数。</param>
        /// <returns>可安全传给 SetNumberOfCopies 的副本数。</returns>
        public static int RequireValid(int copies)
        {
            // Inclusive range 1–999. For example, 0 and 1000 both throw; a valid value is returned
            // unchanged.
            if (copies < 1 || copies > 999)
            {
                throw new System.ArgumentOutOfRangeException("copies");
            }
            return copies;
        }
    }
}
