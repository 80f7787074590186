/*
 * Turns saved batch plot settings and an environment inventory into either one
 * ResolvedPlotConfiguration or one error code with a message. PlotConfigurationResolver.Resolve
 * runs its checks in a fixed order and returns at the first failure. It calls
 * PrinterQueueRouteResolver to learn whether the chosen PC3 matches exactly one installed Windows
 * queue. A unique match switches the result to the printer-queue route, which skips the file
 * capability and extension checks. The code only compares the values it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>PC3 名称到 Windows 打印队列名的匹配结果。</summary>
    public sealed class PrinterQueueRouteResolution
    {
        internal PrinterQueueRouteResolution(string queue, int matchCount)
        {
            WindowsPrinterQueue = queue ?? string.Empty;
            MatchCount = matchCount;
        }

        /// <summary>exactly one</summary>
        public bool IsSuccess { get { return MatchCount == 1; } }

        /// <summary>唯一匹配的操作系统队列名。</summary>
        public string WindowsPrinterQueue { get; private set; }

        /// <summary>匹配到的队列数量。</summary>
        public int MatchCount { get; private set; }
    }

    /// <summary>PC3 名称到操作系统队列名的精确、纯逻辑查询。</summary>
    public static class PrinterQueueRouteResolver
    {
        /// <summary>仅对 `.pc3` 名称去掉一个后缀，并要求完整不区分大小写匹配唯一现有队列。</summary>
        public static PrinterQueueRouteResolution ResolveExactPc3(
            string deviceName,
            IEnumerable<string> installedPrinterQueues)
        {
            // Only names ending in .pc3 are candidates. One suffix is removed and the rest is
            // trimmed, so " Office.pc3 " looks for queue "Office" and "x.pc3.pc3" looks for
            // "x.pc3".
            string candidate = (deviceName ?? string.Empty).Trim();
            if (!candidate.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
            {
                return new PrinterQueueRouteResolution(string.Empty, 0);
            }

            candidate = candidate.Substring(0, candidate.Length - ".pc3".Length).Trim();
            if (candidate.Length == 0)
            {
                return new PrinterQueueRouteResolution(string.Empty, 0);
            }

            // Queue names are trimmed and compared whole, ignoring case, and every match is
            // counted. Queues "Office" and "office " give MatchCount 2 and an empty queue name.
            List<string> matches = (installedPrinterQueues ?? new string[0])
                .Where(x => string.Equals((x ?? string.Empty).Trim(), candidate, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return new PrinterQueueRouteResolution(matches.Count == 1 ? matches[0] : string.Empty, matches.Count);
        }
    }

    /// <summary>打印环境采集阶段的诊断。</summary>
    public sealed class PlotEnvironmentDiagnostic
    {
        internal PlotEnvironmentDiagnostic(string code, string deviceName, string message)
        {
            Code = code ?? string.Empty;
            DeviceName = deviceName ?? string.Empty;
            Message = message ?? string.Empty;
        }

        /// <summary>公开采集失败类型代码。</summary>
        public string Code { get; private set; }

        /// <summary>可归因设备；无则为空。</summary>
        public string DeviceName { get; private set; }

        /// <summary>失败摘要。</summary>
        public string Message { get; private set; }
    }

    /// <summary>解析成功的不可变纸张、样式和输出配置。</summary>
    public sealed class PlotConfigurationResolution
    {
        internal PlotConfigurationResolution(
            PlotConfigurationErrorCode errorCode,
            string message,
            ResolvedPlotConfiguration configuration)
        {
            ErrorCode = errorCode;
            Message = message ?? string.Empty;
            Configuration = configuration;
        }

        /// <summary>成功。</summary>
        public bool IsSuccess { get { return ErrorCode == PlotConfigurationErrorCode.None; } }

        /// <summary>受控解析错误码。</summary>
        public PlotConfigurationErrorCode ErrorCode { get; private set; }

        /// <summary>给工作详情的安全摘要。</summary>
        public string Message { get; private set; }

        /// <summary>成功时得到的不可变配置；失败为 null。</summary>
        public ResolvedPlotConfiguration Configuration { get; private set; }
    }

    /// <summary>
    /// 把用户的字符串选择统一成一个快照或若干受控错误。
    /// 它不读取系统状态，也不执行打印或文件系统操作。
    /// </summary>
    public static class PlotConfigurationResolver
    {
        /// <summary>按精确设备、纸张、样式表和输出类型核对已保存的打印配置。</summary>
        public static PlotConfigurationResolution Resolve(
            BatchPlotOutputSettings settings,
            PlotEnvironmentInventory inventory,
            DrawingPlotStyleMode actualStyleMode)
        {
            // The mode checks come first, so a Named or invalid mode is reported even when
            // settings or inventory are null.
            if (actualStyleMode != DrawingPlotStyleMode.ColorDependent
                && actualStyleMode != DrawingPlotStyleMode.Named)
            {
                return Error(PlotConfigurationErrorCode.InvalidConfiguration, "DWG 打印样式模式无效。");
            }
            if (actualStyleMode == DrawingPlotStyleMode.Named)
            {
                return Error(
                    PlotConfigurationErrorCode.NamedPlotStyleUnsupported,
                    "当前 DWG 使用 STB 命名打印样式，本功能仅支持 CTB；未修改源 DWG。");
            }

            if (settings == null || inventory == null)
            {
                return Error(PlotConfigurationErrorCode.InvalidConfiguration, "打印配置或当前环境库存为空。");
            }

            // The output kind must be one of the two file kinds even when the request ends up on
            // the printer-queue route.
            if ((settings.OutputKind != BatchPlotOutputKind.PdfFile
                && settings.OutputKind != BatchPlotOutputKind.FileOutput)
                || IsBlank(settings.DeviceName)
                || IsBlank(settings.CanonicalMediaName))
            {
                return Error(PlotConfigurationErrorCode.InvalidConfiguration, "打印设备、Canonical Media 和文件输出类型必须完整配置。");
            }

            PlotDeviceInventoryItem device = FindDevice(inventory.Devices, settings.DeviceName);
            if (device == null)
            {
                return Error(PlotConfigurationErrorCode.DeviceMissing, "当前环境中不存在打印设备：" + settings.DeviceName);
            }

            PrinterQueueRouteResolution printerQueue = PrinterQueueRouteResolver.ResolveExactPc3(
                device.DeviceName,
                inventory.InstalledPrinterQueues);
            // More than one matching queue is rejected whatever destination was requested.
            if (printerQueue.MatchCount > 1)
            {
                return Error(
                    PlotConfigurationErrorCode.InvalidConfiguration,
                    "PC3 对应多个同名 Windows 打印队列，无法安全提交：" + device.DeviceName);
            }

            // An interactive queue destination needs a unique match. Zero matches fail here for
            // that destination; other destinations go on to the file checks.
            if (settings.DestinationKind == BatchPlotDestinationKind.PrinterQueueInteractive
                && !printerQueue.IsSuccess)
            {
                return Error(
                    PlotConfigurationErrorCode.InvalidConfiguration,
                    "PC3 未唯一匹配 Windows 打印队列：" + device.DeviceName);
            }

            // From here on, a unique queue match skips the capability, output-kind and extension
            // checks. Without one, the device must report PdfFile or OtherFile, and the saved kind
            // must agree: PdfFile needs PdfFile, anything else needs FileOutput.
            bool canUsePrinterQueue = printerQueue.IsSuccess;
            if (!canUsePrinterQueue
                && device.OutputCapability == PlotDeviceOutputCapability.Unknown)
            {
                return Error(
                    PlotConfigurationErrorCode.DeviceOutputCapabilityUnknown,
                    "无法确认打印设备的文件输出能力：" + device.DeviceName);
            }

            if (!canUsePrinterQueue
                && device.OutputCapability != PlotDeviceOutputCapability.PdfFile
                && device.OutputCapability != PlotDeviceOutputCapability.OtherFile)
            {
                return Error(
                    PlotConfigurationErrorCode.DeviceOutputKindMismatch,
                    "打印设备未声明文件输出能力：" + device.DeviceName);
            }

            BatchPlotOutputKind actualRequiredOutputKind = device.OutputCapability == PlotDeviceOutputCapability.PdfFile
                ? BatchPlotOutputKind.PdfFile
                : BatchPlotOutputKind.FileOutput;
            if (!canUsePrinterQueue
                && settings.OutputKind != actualRequiredOutputKind)
            {
                return Error(
                    PlotConfigurationErrorCode.DeviceOutputKindMismatch,
                    "打印设备的文件类型与已保存选择不一致：" + device.DeviceName);
            }

            string actualDefaultExtension = canUsePrinterQueue ? string.Empty : device.DefaultFileExtension;
            if (!canUsePrinterQueue && actualDefaultExtension.Length == 0)
            {
                return Error(
                    PlotConfigurationErrorCode.DeviceOutputCapabilityUnknown,
                    "打印设备未提供合法的默认文件扩展名：" + device.DeviceName);
            }

            // A PdfFile request may leave out its extension, but a FileOutput request must carry
            // one. Any extension that is given must equal the device default, ignoring case.
            // Example: saved ".plt" against device ".dwf" fails with ".plt -> .dwf".
            string requestedOutputExtension;
            bool hasRequestedOutputExtension = PlotFileExtension.TryNormalize(
                settings.OutputExtension,
                out requestedOutputExtension);
            if (!canUsePrinterQueue
                && !hasRequestedOutputExtension
                && settings.OutputKind == BatchPlotOutputKind.FileOutput)
            {
                return Error(
                    PlotConfigurationErrorCode.InvalidConfiguration,
                    "通用文件输出必须携带已验证的扩展名。");
            }

            if (!canUsePrinterQueue
                && hasRequestedOutputExtension
                && !string.Equals(
                    requestedOutputExtension,
                    actualDefaultExtension,
                    StringComparison.OrdinalIgnoreCase))
            {
                return Error(
                    PlotConfigurationErrorCode.DeviceOutputKindMismatch,
                    "打印设备默认扩展名已发生变化："
                    + requestedOutputExtension
                    + " -> "
                    + actualDefaultExtension);
            }

            // Media and style sheet are checked on both routes, after the route-specific checks
            // have passed.
            PlotMediaInventoryItem media = FindMedia(device.Media, settings.CanonicalMediaName);
            if (media == null)
            {
                return Error(
                    PlotConfigurationErrorCode.MediaMissing,
                    "设备 " + device.DeviceName + " 不包含 Canonical Media：" + settings.CanonicalMediaName);
            }

            PlotConfigurationResolution styleSheetResolution = ResolveColorStyle(settings, inventory);
            if (!styleSheetResolution.IsSuccess)
            {
                return styleSheetResolution;
            }

            // The resolved destination comes from the queue match, not from
            // settings.DestinationKind. Any unique match gives PrinterQueueInteractive with an
            // empty extension. The directory dialog is disabled only for PdfFile output on the
            // file route.
            string outputExtension = canUsePrinterQueue
                ? string.Empty
                : device.DefaultFileExtension;
            bool disableUserDirectoryDialog = !canUsePrinterQueue
                && settings.OutputKind == BatchPlotOutputKind.PdfFile;
            return new PlotConfigurationResolution(
                PlotConfigurationErrorCode.None,
                string.Empty,
                new ResolvedPlotConfiguration(
                    device.DeviceName,
                    media.CanonicalName,
                    styleSheetResolution.Configuration.StyleSheetName,
                    actualStyleMode,
                    settings.OutputKind,
                    outputExtension,
                    disableUserDirectoryDialog,
                    canUsePrinterQueue
                        ? BatchPlotDestinationKind.PrinterQueueInteractive
                        : BatchPlotDestinationKind.FileOrPublishEngine,
                    printerQueue.WindowsPrinterQueue));
        }

        /// <summary>
        /// Returns a partial configuration whose only job is to carry the inventory's spelling of
        /// the style sheet; the caller copies just StyleSheetName from it. The suffix is checked on
        /// the trimmed name before the inventory lookup, so "plan.stb" is a mode mismatch rather
        /// than a missing sheet.
        /// </summary>
        private static PlotConfigurationResolution ResolveColorStyle(
            BatchPlotOutputSettings settings,
            PlotEnvironmentInventory inventory)
        {
            string requested = settings.ColorDependentStyleSheetName;
            if (IsBlank(requested))
            {
                return Error(PlotConfigurationErrorCode.InvalidConfiguration, "当前 DWG 使用 CTB，但未配置颜色相关样式表。");
            }
            if (!requested.Trim().EndsWith(".ctb", StringComparison.OrdinalIgnoreCase))
            {
                return Error(
                    PlotConfigurationErrorCode.StyleModeMismatch,
                    "样式表后缀与当前 DWG 的打印样式模式不一致：" + requested);
            }

            string actualStyleSheet = FindExact(inventory.ColorDependentStyleSheets, requested);
            if (actualStyleSheet == null)
            {
                return Error(PlotConfigurationErrorCode.ColorStyleMissing, "当前环境中不存在样式表：" + requested);
            }

            return new PlotConfigurationResolution(
                PlotConfigurationErrorCode.None,
                string.Empty,
                new ResolvedPlotConfiguration(
                    string.Empty,
                    string.Empty,
                    actualStyleSheet,
                    DrawingPlotStyleMode.ColorDependent,
                    settings.OutputKind,
                    string.Empty,
                    false));
        }

        /// <summary>
        /// Callers have already rejected blank names, so Trim runs on a non-null string here. The
        /// first case-insensitive match wins.
        /// </summary>
        private static PlotDeviceInventoryItem FindDevice(IEnumerable<PlotDeviceInventoryItem> source, string desired)
        {
            return source.FirstOrDefault(x => string.Equals(x.DeviceName, desired.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static PlotMediaInventoryItem FindMedia(IEnumerable<PlotMediaInventoryItem> source, string desiredCanonical)
        {
            return source.FirstOrDefault(x => string.Equals(x.CanonicalName, desiredCanonical.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static string FindExact(IEnumerable<string> source, string desired)
        {
            return source.FirstOrDefault(x => string.Equals(x, desired.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsBlank(string value)
        {
            return string.IsNullOrEmpty(value) || value.Trim().Length == 0;
        }

        private static PlotConfigurationResolution Error(PlotConfigurationErrorCode code, string message)
        {
            return new PlotConfigurationResolution(code, message, null);
        }
    }
}
