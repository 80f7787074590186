/*
 * Defines the failure raised when an output configuration passes preflight but cannot be executed,
 * and the rule, shared by preflight and execution, that decides which configuration error counts
 * as a skip.
 */
using System;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// 预检允许而执行阶段不允许的输出配置失败。
    /// </summary>
    public sealed class BatchPlotSkipException : InvalidOperationException
    {
        public BatchPlotSkipException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// 预检与执行共用的输出配置失败策略。
    /// </summary>
    /// <remarks>
    /// 只有不支持命名打印样式这一错误被视为执行阶段的跳过；其它错误不属于跳过。
    /// </remarks>
    public static class BatchPlotConfigurationFailurePolicy
    {
        public static bool IsExecutionSkip(PlotConfigurationErrorCode errorCode)
        {
            return errorCode == PlotConfigurationErrorCode.NamedPlotStyleUnsupported;
        }
    }
}
