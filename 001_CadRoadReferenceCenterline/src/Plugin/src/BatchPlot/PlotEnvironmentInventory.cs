/*
 * Builds a read-only snapshot of the plot environment and hands it to configuration resolution.
 * PlotEnvironmentCatalog.Capture reads device names from an IPlotEnvironmentSource, then the
 * capability, default extension and media of each device, then the CTB names and the Windows
 * printer queues. It merges names that repeat when case is ignored. A PlotEnvironmentApiException
 * from a guarded read becomes a diagnostic instead of stopping the capture. Resolve reads the
 * drawing's plot style mode once and captures only in color-dependent mode.
 * RestorablePlotDeviceConfigProbe is a separate generic helper that switches the current device
 * configuration for one read and then switches it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>公开的一次性只读打印环境采集异常。</summary>
    public sealed class PlotEnvironmentApiException : InvalidOperationException
    {
        /// <summary>创建公开环境访问失败异常。</summary>
        /// <param name="operation">受保护的公开访问名称。</param>
        /// <param name="innerException">原始访问异常。</param>
        public PlotEnvironmentApiException(string operation, Exception innerException)
            : this(operation, string.Empty, innerException)
        {
        }

        /// <summary>创建包含受控原因文本的公开环境访问失败异常；内部异常保留在 InnerException 中。</summary>
        /// <param name="operation">受保护的公开访问名称。</param>
        /// <param name="detail">可显示的失败原因；为空时使用内部异常的消息。</param>
        /// <param name="innerException">原始对象库异常。</param>
        public PlotEnvironmentApiException(string operation, string detail, Exception innerException)
            : base(BuildMessage(operation, detail, innerException), innerException)
        {
            // A null operation is stored as empty, so Operation is never null. The message was
            // already built by BuildMessage in the base call.
            Operation = operation ?? string.Empty;
        }

        /// <summary>受保护的公开访问名称。</summary>
        public string Operation { get; private set; }

        /// <summary>
        /// Produces operation + "失败。" when no detail text remains after trimming, and otherwise
        /// operation + "失败：" + detail. Example: operation " 读取纸张 ", detail null and inner message
        /// "E1" give "读取纸张失败：E1".
        /// </summary>
        private static string BuildMessage(string operation, string detail, Exception innerException)
        {
            string safeOperation = (operation ?? string.Empty).Trim();
            string safeDetail = (detail ?? string.Empty).Trim();
            if (safeDetail.Length == 0 && innerException != null)
            {
                safeDetail = (innerException.Message ?? string.Empty).Trim();
            }

            return safeDetail.Length == 0
                ? safeOperation + "失败。"
                : safeOperation + "失败：" + safeDetail;
        }
    }

    /// <summary>一次只读采集内的环境与 DWG 打印样式快照。</summary>
    public sealed class PlotEnvironmentSnapshot
    {
        /// <summary>
        /// Copies the diagnostics into a new read-only list, so later changes to the caller's
        /// collection do not show in the snapshot. A null sequence gives an empty list.
        /// </summary>
        internal PlotEnvironmentSnapshot(
            PlotEnvironmentInventory inventory,
            DrawingPlotStyleMode drawingPlotStyleMode,
            IEnumerable<PlotEnvironmentDiagnostic> diagnostics)
        {
            Inventory = inventory;
            DrawingPlotStyleMode = drawingPlotStyleMode;
            Diagnostics = new List<PlotEnvironmentDiagnostic>(
                diagnostics ?? new PlotEnvironmentDiagnostic[0]).AsReadOnly();
        }

        /// <summary>采集到的设备、纸张、CTB 样式和 Windows 打印队列库存。</summary>
        public PlotEnvironmentInventory Inventory { get; private set; }

        /// <summary>采集时冻结的 DWG 打印样式模式。</summary>
        public DrawingPlotStyleMode DrawingPlotStyleMode { get; private set; }

        /// <summary>采集过程中的诊断。</summary>
        public IList<PlotEnvironmentDiagnostic> Diagnostics { get; private set; }
    }

    /// <summary>将设备分类为 PDF、其它文件、无文件或未知输出能力。</summary>
    public static class PlotDeviceCapabilityClassifier
    {
        /// <summary>按是否支持打印到文件及默认扩展名分类设备输出能力。</summary>
        /// <param name="supportsPlotToFile">设备是否支持打印到文件；false 为 NoFile。</param>
        /// <param name="defaultFileExtension">设备公开默认扩展名。</param>
        /// <returns>`.pdf` 为 PdfFile；任何其他有效扩展名为 OtherFile；空或无效为 Unknown。</returns>
        public static PlotDeviceOutputCapability Classify(bool supportsPlotToFile, string defaultFileExtension)
        {
            // A device that cannot plot to file is NoFile whatever its extension is. Only
            // file-capable devices go on to the extension test.
            if (!supportsPlotToFile)
            {
                return PlotDeviceOutputCapability.NoFile;
            }

            string extension;
            if (!PlotFileExtension.TryNormalize(defaultFileExtension, out extension))
            {
                return PlotDeviceOutputCapability.Unknown;
            }

            // The normalized extension is compared with .pdf ignoring case. For example, ".PDF"
            // gives PdfFile and ".plt" gives OtherFile.
            return string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)
                ? PlotDeviceOutputCapability.PdfFile
                : PlotDeviceOutputCapability.OtherFile;
        }

        /// <summary>仅按默认扩展名分类设备输出能力。</summary>
        /// <param name="defaultFileExtension">设备公开默认扩展名。</param>
        /// <returns>`.pdf` 为 PdfFile；任何其他有效扩展名为 OtherFile；空或无效为 Unknown。</returns>
        public static PlotDeviceOutputCapability ClassifyByExtension(string defaultFileExtension)
        {
            // Unlike Classify, this method never returns NoFile, because it has no plot-to-file
            // flag to check.
            string extension;
            if (!PlotFileExtension.TryNormalize(defaultFileExtension, out extension))
            {
                return PlotDeviceOutputCapability.Unknown;
            }

            return string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase)
                ? PlotDeviceOutputCapability.PdfFile
                : PlotDeviceOutputCapability.OtherFile;
        }
    }

    /// <summary>
    /// 临时切换 DWG 当前设备配置以读取设备事实，读取后恢复原当前设备。
    /// 泛型边界不绑定 COM 或控制台类型。
    /// </summary>
    public static class RestorablePlotDeviceConfigProbe
    {
        /// <summary>
        /// 读取 DWG 当前配置；当前配置未初始化时，先用已知的回退设备初始化，再读取目标设备的事实。
        /// </summary>
        /// <typeparam name="TConfig">公开设备配置类型。</typeparam>
        /// <typeparam name="TResult">受控事实类型。</typeparam>
        /// <param name="deviceName">要读取事实的目标设备名。</param>
        /// <param name="getCurrentConfig">读取 DWG 当前配置。</param>
        /// <param name="fallbackDeviceName">当前配置未初始化时用于初始化的设备名。</param>
        /// <param name="isKnownDevice">判断回退设备是否在已枚举设备中。</param>
        /// <param name="setCurrentConfig">设置指定名称的当前配置并返回它。</param>
        /// <param name="read">只读取事实。</param>
        /// <param name="unavailable">无法得到当前配置或当前设备名时返回的结果。</param>
        /// <param name="isUninitializedCurrentConfig">判断读取当前配置的异常是否表示当前配置尚未初始化。</param>
        public static TResult ReadWithFallback<TConfig, TResult>(
            string deviceName,
            Func<TConfig> getCurrentConfig,
            string fallbackDeviceName,
            Func<string, bool> isKnownDevice,
            Func<string, TConfig> setCurrentConfig,
            Func<TConfig, TResult> read,
            TResult unavailable,
            Func<Exception, bool> isUninitializedCurrentConfig)
            where TConfig : class
        {
            // These delegates are checked before any configuration is touched.
            // isUninitializedCurrentConfig may be null; in that case no read exception counts as
            // "uninitialized".
            if (getCurrentConfig == null)
            {
                throw new ArgumentNullException("getCurrentConfig");
            }
            if (isKnownDevice == null)
            {
                throw new ArgumentNullException("isKnownDevice");
            }
            if (setCurrentConfig == null)
            {
                throw new ArgumentNullException("setCurrentConfig");
            }
            if (read == null)
            {
                throw new ArgumentNullException("read");
            }

            TConfig currentConfig;
            try
            {
                currentConfig = getCurrentConfig();
            }
            catch (Exception exception)
            {
                // Only an exception that the caller's predicate accepts as "not initialized yet"
                // is swallowed. Any other exception is rethrown unchanged, and so is every
                // exception when no predicate was given.
                if (isUninitializedCurrentConfig == null || !isUninitializedCurrentConfig(exception))
                {
                    throw;
                }

                currentConfig = null;
            }

            string currentDeviceName = string.Empty;
            // With no current config, a trimmed fallback name that isKnownDevice accepts is made
            // current and becomes the name restored afterwards. A blank or unknown fallback
            // returns unavailable without calling setCurrentConfig.
            if (currentConfig == null)
            {
                string initializationDeviceName = (fallbackDeviceName ?? string.Empty).Trim();
                if (initializationDeviceName.Length == 0 || !isKnownDevice(initializationDeviceName))
                {
                    return unavailable;
                }

                currentConfig = setCurrentConfig(initializationDeviceName);
                currentDeviceName = initializationDeviceName;
            }
            else
            {
                // The name comes from reflection. A config type without a DeviceName property, or
                // with a blank value, returns unavailable.
                currentDeviceName = GetDeviceName(currentConfig);
                if (currentDeviceName.Length == 0)
                {
                    return unavailable;
                }
            }

            return Read(
                deviceName,
                currentConfig,
                currentDeviceName,
                setCurrentConfig,
                read,
                unavailable);
        }

        /// <summary>
        /// Looks up a public instance property named DeviceName on the type argument TConfig, not
        /// on the runtime type. A value that is not a string reads as empty through the as-string
        /// cast.
        /// </summary>
        private static string GetDeviceName<TConfig>(TConfig config)
            where TConfig : class
        {
            PropertyInfo property = typeof(TConfig).GetProperty("DeviceName");
            if (property == null)
            {
                return string.Empty;
            }

            return (property.GetValue(config, null) as string ?? string.Empty).Trim();
        }

        /// <summary>
        /// 如果 DWG 当前设备不是目标，临时设置目标配置、读取只读事实，随后恢复原始当前设备名。
        /// </summary>
        /// <typeparam name="TConfig">公开设备配置类型。</typeparam>
        /// <typeparam name="TResult">受控事实类型。</typeparam>
        /// <param name="deviceName">目标设备名。</param>
        /// <param name="currentConfig">设置临时设备前的 DWG 当前配置。</param>
        /// <param name="currentDeviceName">DWG 当前配置的设备名，读取后据此恢复。</param>
        /// <param name="setCurrentConfig">设置指定名称并返回公开配置。</param>
        /// <param name="read">只读取事实。</param>
        /// <param name="unavailable">当前配置为空或当前设备名为空白时返回的结果。</param>
        public static TResult Read<TConfig, TResult>(
            string deviceName,
            TConfig currentConfig,
            string currentDeviceName,
            Func<string, TConfig> setCurrentConfig,
            Func<TConfig, TResult> read,
            TResult unavailable)
            where TConfig : class
        {
            // A blank current name leaves nothing to restore to, so no switch is attempted.
            if (currentConfig == null || string.IsNullOrEmpty(currentDeviceName) || currentDeviceName.Trim().Length == 0)
            {
                return unavailable;
            }

            if (setCurrentConfig == null)
            {
                throw new ArgumentNullException("setCurrentConfig");
            }

            if (read == null)
            {
                throw new ArgumentNullException("read");
            }

            // Names are compared ignoring case but without trimming. So "A.pc3" matches "a.pc3",
            // and the read happens without any switch.
            bool sameDevice = string.Equals(currentDeviceName, deviceName, StringComparison.OrdinalIgnoreCase);
            if (sameDevice)
            {
                return read(currentConfig);
            }

            // The finally block resets the current device whether setCurrentConfig(deviceName)
            // throws or read throws. It restores by currentDeviceName, not by reusing the original
            // config object.
            try
            {
                return read(setCurrentConfig(deviceName));
            }
            finally
            {
                setCurrentConfig(currentDeviceName);
            }
        }
    }

    /// <summary>
    /// 准备阶段的只读环境采集目录；它先生成不可变快照，不能直接暴露给提交阶段。
    /// </summary>
    public static class PlotEnvironmentCatalog
    {
        /// <summary>
        /// 采集打印设备、纸张、CTB 样式和 Windows 打印队列，生成不可变快照。
        /// </summary>
        public static PlotEnvironmentSnapshot Capture(IPlotEnvironmentSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // The mode is read once and checked. Only ColorDependent and Named are accepted; any
            // other value throws before any device is enumerated.
            DrawingPlotStyleMode mode = source.GetDrawingPlotStyleMode();
            if (mode != DrawingPlotStyleMode.ColorDependent && mode != DrawingPlotStyleMode.Named)
            {
                throw new InvalidOperationException("DWG 打印样式模式无效。");
            }

            return Capture(source, mode);
        }

        /// <summary>
        /// Walks device names in source order, trimming each and skipping blanks. For each device
        /// it reads the capability, then the optional default extension, then the media. A
        /// PlotEnvironmentApiException from any of these becomes a diagnostic. Other exception
        /// types propagate, as do failures of GetPlotDeviceNames and GetPlotStyleSheetNames.
        /// </summary>
        private static PlotEnvironmentSnapshot Capture(IPlotEnvironmentSource source, DrawingPlotStyleMode mode)
        {
            List<DeviceAggregate> devices = new List<DeviceAggregate>();
            List<PlotEnvironmentDiagnostic> diagnostics = new List<PlotEnvironmentDiagnostic>();
            foreach (string rawName in source.GetPlotDeviceNames() ?? new string[0])
            {
                string deviceName = NormalizeName(rawName);
                if (deviceName.Length == 0)
                {
                    continue;
                }

                // The lookup ignores case, so "Foo.pc3" and "FOO.pc3" fold into one aggregate that
                // keeps the first spelling.
                DeviceAggregate device = devices.FirstOrDefault(x => string.Equals(x.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
                PlotDeviceOutputCapability capability = PlotDeviceOutputCapability.Unknown;
                string capabilityFailure = null;
                bool capabilityRecoveredByExtension = false;
                string defaultFileExtension = string.Empty;
                try
                {
                    // A failed capability read leaves the capability Unknown. The failure text is
                    // kept so its diagnostic can be written after the extension has been tried.
                    capability = NormalizeCapability(source.GetOutputCapability(deviceName));
                }
                catch (PlotEnvironmentApiException ex)
                {
                    capabilityFailure = ex.Message;
                }

                // The extension source is an optional extra interface. A source that does not
                // implement it leaves defaultFileExtension empty.
                IPlotDeviceFileExtensionSource extensionSource = source as IPlotDeviceFileExtensionSource;
                if (extensionSource != null)
                {
                    try
                    {
                        PlotFileExtension.TryNormalize(extensionSource.GetDefaultFileExtension(deviceName), out defaultFileExtension);
                    }
                    catch (PlotEnvironmentApiException ex)
                    {
                        diagnostics.Add(new PlotEnvironmentDiagnostic(
                            "DeviceExtensionReadFailed",
                            deviceName,
                            ex.Message));
                    }
                }

                // Recovery only raises Unknown to PdfFile. A device that reports NoFile or
                // OtherFile keeps that value even with a .pdf extension.
                if (capability == PlotDeviceOutputCapability.Unknown && PlotFileExtension.IsPdf(defaultFileExtension))
                {
                    capability = PlotDeviceOutputCapability.PdfFile;
                    capabilityRecoveredByExtension = true;
                }

                // Each occurrence adds at most one capability diagnostic. A failed read is
                // reported as recovered if the .pdf extension rescued it, and as failed otherwise.
                // A successful read that returned Unknown gets the recovery note only when
                // rescued.
                if (capabilityFailure != null)
                {
                    diagnostics.Add(new PlotEnvironmentDiagnostic(
                        capability == PlotDeviceOutputCapability.PdfFile
                            ? "DeviceCapabilityRecoveredByPdfExtension"
                            : "DeviceCapabilityReadFailed",
                        deviceName,
                        capability == PlotDeviceOutputCapability.PdfFile
                            ? capabilityFailure + "；已依据设备公开的 .pdf 默认扩展名保留。"
                            : capabilityFailure));
                }
                else if (capabilityRecoveredByExtension)
                {
                    diagnostics.Add(new PlotEnvironmentDiagnostic(
                        "DeviceCapabilityRecoveredByPdfExtension",
                        deviceName,
                        "设备能力未明确；已依据设备公开的 .pdf 默认扩展名确认 PDF 文件输出。"));
                }

                // When a name repeats and its capability or extension differs from the aggregate,
                // the aggregate drops to Unknown with an empty extension. Example: "P.pc3" as
                // PdfFile/.pdf, then "p.pc3" as OtherFile/.plt, leaves Unknown/"". A third entry
                // with PdfFile/.pdf still differs, so it stays Unknown.
                if (device == null)
                {
                    device = new DeviceAggregate(deviceName, capability, defaultFileExtension);
                    devices.Add(device);
                }
                else if (device.OutputCapability != capability
                    || !string.Equals(device.DefaultFileExtension, defaultFileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    device.OutputCapability = PlotDeviceOutputCapability.Unknown;
                    device.DefaultFileExtension = string.Empty;
                }

                // Media for a repeated name is merged into the same aggregate. A media failure for
                // one occurrence therefore keeps the media gathered from the others.
                try
                {
                    IEnumerable<PlotMediaInventoryItem> media
                        = source.GetMediaForDevice(deviceName) ?? new PlotMediaInventoryItem[0];
                    MergeMedia(device.Media, media);
                }
                catch (PlotEnvironmentApiException ex)
                {
                    diagnostics.Add(new PlotEnvironmentDiagnostic(
                        "DeviceMediaReadFailed",
                        deviceName,
                        ex.Message));
                }
            }

            // The aggregates are copied into inventory items, so the mutable working objects never
            // reach the snapshot.
            List<PlotDeviceInventoryItem> devicesCopy = devices.Select(x => new PlotDeviceInventoryItem(
                x.DeviceName,
                x.Media.Select(y => new PlotMediaInventoryItem(y.CanonicalName, y.LocaleName)),
                x.OutputCapability,
                x.DefaultFileExtension)).ToList();
            // Style sheets and queues are read after all devices. Only the queue read is guarded.
            // A queue failure leaves the queue list empty and adds a diagnostic with no device
            // name.
            List<string> ctbCopy = CleanCtbNames(source.GetPlotStyleSheetNames() ?? new string[0]);
            IWindowsPrinterQueueSource queueSource = source as IWindowsPrinterQueueSource;
            IEnumerable<string> queueNames = new string[0];
            if (queueSource != null)
            {
                try
                {
                    queueNames = queueSource.GetInstalledPrinterQueues() ?? new string[0];
                }
                catch (PlotEnvironmentApiException ex)
                {
                    diagnostics.Add(new PlotEnvironmentDiagnostic(
                        "WindowsPrinterQueueReadFailed",
                        string.Empty,
                        ex.Message));
                }
            }

            return new PlotEnvironmentSnapshot(
                new PlotEnvironmentInventory(devicesCopy, ctbCopy, queueNames),
                mode,
                diagnostics);
        }

        /// <summary>
        /// 先固定当前 DWG 打印样式模式；仅在 CTB 模式下采集环境快照，再解析用户的打印配置。
        /// </summary>
        public static PlotConfigurationResolution Resolve(
            BatchPlotOutputSettings settings,
            IPlotEnvironmentSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Named and invalid modes go straight to the resolver with a null inventory. The
            // resolver rejects them before it looks at the inventory, so no device enumeration
            // happens.
            DrawingPlotStyleMode mode = source.GetDrawingPlotStyleMode();
            if (mode == DrawingPlotStyleMode.Named)
            {
                return PlotConfigurationResolver.Resolve(settings, null, mode);
            }

            if (mode != DrawingPlotStyleMode.ColorDependent)
            {
                return PlotConfigurationResolver.Resolve(settings, null, mode);
            }

            // Capture receives the mode already read here, so the drawing's mode is read only once
            // per Resolve call. Only the inventory and the mode move on; the snapshot's
            // diagnostics do not.
            PlotEnvironmentSnapshot snapshot = Capture(source, mode);
            // 传入快照中已冻结的 mode，解析时不再重新读取 DWG 设置。
            return PlotConfigurationResolver.Resolve(settings, snapshot.Inventory, snapshot.DrawingPlotStyleMode);
        }

        /// <summary>
        /// Keeps trimmed names that end in .ctb and have something before the suffix. Duplicates
        /// that differ only in case are dropped, keeping the first spelling. Example: ["a.ctb", "
        /// A.CTB ", ".ctb", "x.stb"] gives ["a.ctb"].
        /// </summary>
        private static List<string> CleanCtbNames(IEnumerable<string> source)
        {
            List<string> names = new List<string>();
            foreach (string rawName in source)
            {
                string name = NormalizeName(rawName);
                if (name.Length <= ".ctb".Length
                    || !name.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase)
                    || names.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                names.Add(name);
            }

            return names;
        }

        /// <summary>
        /// Skips null items and blank canonical names. A canonical name already present (ignoring
        /// case) keeps its first spelling and takes a locale name only if it had none. Example:
        /// ("A4", "") then ("a4", "ISO A4") leaves one entry "A4" with locale "ISO A4".
        /// </summary>
        private static void MergeMedia(IList<MediaAggregate> target, IEnumerable<PlotMediaInventoryItem> source)
        {
            foreach (PlotMediaInventoryItem raw in source)
            {
                if (raw == null)
                {
                    continue;
                }

                string canonicalName = NormalizeName(raw.CanonicalName);
                if (canonicalName.Length == 0)
                {
                    continue;
                }

                string localeName = NormalizeName(raw.LocaleName);
                MediaAggregate existing = target.FirstOrDefault(x =>
                    string.Equals(x.CanonicalName, canonicalName, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    target.Add(new MediaAggregate(canonicalName, localeName));
                }
                else if (existing.LocaleName.Length == 0 && localeName.Length > 0)
                {
                    existing.LocaleName = localeName;
                }
            }
        }

        /// <summary>
        /// Maps any value outside the three known capabilities to Unknown, including an
        /// out-of-range integer cast to the enum.
        /// </summary>
        private static PlotDeviceOutputCapability NormalizeCapability(PlotDeviceOutputCapability capability)
        {
            return capability == PlotDeviceOutputCapability.NoFile
                || capability == PlotDeviceOutputCapability.OtherFile
                || capability == PlotDeviceOutputCapability.PdfFile
                    ? capability
                    : PlotDeviceOutputCapability.Unknown;
        }

        private static string NormalizeName(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// A mutable per-device accumulator used only inside Capture. Repeated device names update
        /// it in place.
        /// </summary>
        private sealed class DeviceAggregate
        {
            public string DeviceName;
            public PlotDeviceOutputCapability OutputCapability;
            public string DefaultFileExtension;
            public List<MediaAggregate> Media;

            public DeviceAggregate(
                string deviceName,
                PlotDeviceOutputCapability outputCapability,
                string defaultFileExtension)
            {
                DeviceName = deviceName;
                OutputCapability = outputCapability;
                DefaultFileExtension = defaultFileExtension;
                Media = new List<MediaAggregate>();
            }
        }

        private sealed class MediaAggregate
        {
            public string CanonicalName;
            public string LocaleName;

            public MediaAggregate(string canonicalName, string localeName)
            {
                CanonicalName = canonicalName;
                LocaleName = localeName;
            }
        }
    }
}
