/*
 * Gathers the drawings for a batch plot run and manages the output device choice made in the
 * window. BatchPlotInputDiscovery walks a folder breadth-first and collects .dwg/.dxf paths. It
 * records unreadable folders as diagnostics and keeps going, then returns a sorted list with
 * equivalent paths merged. BatchPlotOutputSelectionModel holds the device, media and CTB picked
 * against a PlotEnvironmentInventory; its constructor clears the choice and then tries to restore
 * the last saved settings step by step. BatchPlotOutputPreferenceSession re-resolves that model's
 * selection and, only on success, passes a cloned settings snapshot to the injected save callback;
 * those saved fields are what the model later receives as recent settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// 输入文件发现
    /// </summary>
    /// <remarks>
    /// 顶层目录始终包含；子目录仅在用户显式开启时包含；只发现 .dwg/.dxf。
    /// </remarks>
    public static class BatchPlotInputDiscovery
    {
        /// <summary>
        /// 发现当前文件夹输入
        /// </summary>
        /// <param name="folderPath">待发现的文件夹。</param>
        /// <param name="includeSubdirectories">是否包含子目录。</param>
        /// <returns>输入发现结果。</returns>
        public static BatchPlotInputDiscoveryResult DiscoverFolder(string folderPath, bool includeSubdirectories)
        {
            // Both lists are only collected here; no input problem throws, every rejected case
            // ends as a diagnostic in the returned result.
            var files = new List<string>();
            var diagnostics = new List<string>();
            // A whitespace-only path such as "   " is rejected here with a diagnostic before
            // Path.GetFullPath is ever tried.
            if (string.IsNullOrEmpty(folderPath) || folderPath.Trim().Length == 0)
            {
                diagnostics.Add("文件夹路径为空。");
                return Result(files, diagnostics);
            }
            string root;
            try
            {
                // The trimmed path is made absolute so that the visited set and the returned file
                // paths all use the same full-path form.
                root = Path.GetFullPath(folderPath.Trim());
            }
            catch (Exception exception)
            {
                // Only the I/O, access and path-format exceptions listed in IsRecoverable become
                // diagnostics; any other exception type propagates to the caller unchanged.
                if (!IsRecoverable(exception))
                {
                    throw;
                }
                diagnostics.Add("文件夹路径无效: " + exception.Message);
                return Result(files, diagnostics);
            }
            if (!Directory.Exists(root))
            {
                diagnostics.Add("文件夹不存在: " + root);
                return Result(files, diagnostics);
            }

            // The queue gives breadth-first order; when includeSubdirectories is false only the
            // root is ever enqueued, so the loop runs once.
            var pending = new Queue<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                string directory = pending.Dequeue();
                // HashSet.Add returns false for a directory already seen (compared
                // case-insensitively), so a folder reached twice under the same full path is
                // scanned only once.
                if (!visited.Add(directory))
                {
                    continue;
                }
                try
                {
                    // GetFiles with no pattern lists only the files directly inside this folder;
                    // the extension filter is applied here instead.
                    foreach (string path in Directory.GetFiles(directory))
                    {
                        if (!IsDrawing(path))
                        {
                            continue;
                        }
                        // 去重只看规范化后的完整本地路径完全相等（FR-002/003）：
                        // 同名不同目录的图纸是两个独立输入，只有指向物理同一文件的等价
                        // 路径才合并，永不按文件名去重。
                        files.Add(Path.GetFullPath(path));
                    }
                    // Child folders are queued as absolute paths, so each one is compared in the
                    // same form as the root when it is dequeued.
                    if (includeSubdirectories)
                    {
                        foreach (string child in Directory.GetDirectories(directory))
                        {
                            pending.Enqueue(Path.GetFullPath(child));
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure in one folder is recorded and the loop moves on to the next queued
                    // folder. If GetDirectories is what fails, files already added from this
                    // folder stay in the list, but its subfolders are never scanned.
                    if (!IsRecoverable(exception))
                    {
                        throw;
                    }
                    diagnostics.Add("已隔离无法读取的文件夹 " + directory + ": " + exception.Message);
                }
            }
            // Sorting first makes the result independent of walk order and file-system listing
            // order; within a group of equivalent paths the first in sorted order is the one kept.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            var unique = new List<string>();
            foreach (string path in files)
            {
                // Contains compares against every path kept so far through
                // BatchPlotPathKey.AreEquivalent, so merging follows that equivalence rather than
                // plain string equality.
                if (!Contains(unique, path))
                {
                    unique.Add(path);
                }
            }
            return Result(unique, diagnostics);
        }

        private static bool IsDrawing(string path)
        {
            // GetExtension returns only the last extension with its dot: "Plan.DWG" matches
            // case-insensitively, while "plan.dwg.bak" yields ".bak" and is skipped.
            string extension = Path.GetExtension(path);
            return string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase);
        }

        private static bool Contains(IEnumerable<string> paths, string path)
        {
            foreach (string existing in paths)
            {
                if (BatchPlotPathKey.AreEquivalent(existing, path))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsRecoverable(Exception exception)
        {
            // These are the exceptions path resolution and directory listing raise for bad,
            // missing, inaccessible or overlong paths; callers see them only as diagnostic text.
            return exception is IOException ||
                   exception is UnauthorizedAccessException ||
                   exception is ArgumentException ||
                   exception is NotSupportedException ||
                   exception is PathTooLongException ||
                   exception is System.Security.SecurityException;
        }

        private static BatchPlotInputDiscoveryResult Result(
            IList<string> files,
            IList<string> diagnostics)
        {
            // Both lists are copied into new read-only wrappers, so the result does not share the
            // working lists and callers cannot add to or remove from it.
            return new BatchPlotInputDiscoveryResult(
                new List<string>(files).AsReadOnly(),
                new List<string>(diagnostics).AsReadOnly());
        }
    }

    /// <summary>
    /// 上次打印选择保存结果
    /// </summary>
    public sealed class BatchPlotOutputPreferenceSaveResult
    {
        internal BatchPlotOutputPreferenceSaveResult(bool saved, string message)
        {
            // A null message is stored as an empty string, so callers can test Message.Length
            // without a null check.
            Saved = saved;
            Message = message ?? string.Empty;
        }

        /// <summary>
        /// 是否已通过注入的保存回调成功保存上次选择。
        /// </summary>
        public bool Saved { get; private set; }

        /// <summary>
        /// 保存失败时的诊断信息；成功或无变化时为空字符串。
        /// </summary>
        public string Message { get; private set; }
    }

    /// <summary>
    /// 全局批量打印窗口内的上次打印选择保存会话。
    /// </summary>
    /// <remarks>
    /// 只有当当前选择通过 <see cref="BatchPlotOutputSelectionModel.ResolveSelection"/>
    /// 的复验并且输出为 PDF 或文件输出时才会发起保存；保存内容为设备名称、纸张、CTB、
    /// 输出类型和扩展名，写入的是内存快照的克隆。
    /// </remarks>
    public sealed class BatchPlotOutputPreferenceSession
    {
        /// <summary>
        /// Private copy of the settings as last saved successfully; each save starts from it, so
        /// settings fields this session does not set carry over unchanged.
        /// </summary>
        private CadRoadReferenceCenterline.CoreSettings.PluginSettings _persistedSnapshot;
        private readonly Action<CadRoadReferenceCenterline.CoreSettings.PluginSettings> _save;

        /// <summary>
        /// 创建上次打印选择保存会话。
        /// </summary>
        /// <param name="persistedSettings">当前已持久化的设置快照；内部会克隆。</param>
        /// <param name="save">保存回调，接收新的持久化设置快照。</param>
        public BatchPlotOutputPreferenceSession(
            CadRoadReferenceCenterline.CoreSettings.PluginSettings persistedSettings,
            Action<CadRoadReferenceCenterline.CoreSettings.PluginSettings> save)
        {
            if (persistedSettings == null)
            {
                throw new ArgumentNullException("persistedSettings");
            }
            // Cloned so that later changes the caller makes to persistedSettings do not alter this
            // session's base snapshot.
            _persistedSnapshot = Clone(persistedSettings);
            _save = save ?? throw new ArgumentNullException("save");
        }

        /// <summary>
        /// 当且仅当当前选择实时解析完全成功（设备＋纸张＋CTB 均真实）时保存
        /// </summary>
        /// <param name="selection">当前打印选择模型。</param>
        /// <returns>保存结果；未通过解析时不触发写入。</returns>
        /// <remarks>
        /// 解析失败或输出类型不是 PDF/文件输出时不会写入，保留上一次有效选择。
        /// 打印队列选择保存时输出类型记为未配置，扩展名为空。
        /// </remarks>
        public BatchPlotOutputPreferenceSaveResult TrySaveValidatedSelection(
            BatchPlotOutputSelectionModel selection)
        {
            if (selection == null)
            {
                throw new ArgumentNullException("selection");
            }

            // The selection is fully re-resolved on every call rather than trusting earlier window
            // state, so a choice that no longer resolves is never written.
            PlotConfigurationResolution resolution = selection.ResolveSelection();
            // On a failed resolution, a missing configuration or an output kind other than PDF or
            // file output, nothing is written: Saved is false, Message is empty, and the
            // previously saved choice stays in place.
            if (!resolution.IsSuccess ||
                resolution.Configuration == null ||
                (resolution.Configuration.OutputKind != BatchPlotOutputKind.PdfFile &&
                 resolution.Configuration.OutputKind != BatchPlotOutputKind.FileOutput))
            {
                return new BatchPlotOutputPreferenceSaveResult(false, string.Empty);
            }

            ResolvedPlotConfiguration configuration = resolution.Configuration;
            // Edits go to a fresh clone, so a save that throws leaves _persistedSnapshot exactly
            // as it was.
            var snapshot = Clone(_persistedSnapshot);
            snapshot.BatchPlotDeviceName = configuration.DeviceName;
            snapshot.BatchPlotCanonicalMediaName = configuration.CanonicalMediaName;
            snapshot.BatchPlotColorDependentStyleSheetName = configuration.StyleSheetName;
            // A printer-queue destination is stored with kind Unconfigured and an empty extension.
            // RestoreRecent recognises an Unconfigured record whose device resolves to an
            // installed queue as a queue record.
            snapshot.BatchPlotOutputKind = configuration.DestinationKind ==
                BatchPlotDestinationKind.PrinterQueueInteractive
                ? BatchPlotOutputKind.Unconfigured : configuration.OutputKind;
            snapshot.BatchPlotOutputExtension =
                configuration.DestinationKind ==
                BatchPlotDestinationKind.PrinterQueueInteractive
                ? string.Empty : configuration.OutputExtension;

            try
            {
                // Any exception from the callback becomes a failed result carrying its message,
                // and _persistedSnapshot is not updated.
                _save(snapshot);
            }
            catch (Exception exception)
            {
                return new BatchPlotOutputPreferenceSaveResult(
                    false,
                    "打印设备、纸张和 CTB 已选择，但保存上次选择失败：" + exception.Message);
            }

            // Cloning again after success keeps the object handed to the callback separate from
            // the session's own copy, in case the callback keeps and changes it.
            _persistedSnapshot = Clone(snapshot);
            return new BatchPlotOutputPreferenceSaveResult(true, string.Empty);
        }

        private static CadRoadReferenceCenterline.CoreSettings.PluginSettings Clone(
            CadRoadReferenceCenterline.CoreSettings.PluginSettings source)
        {
            // Deep copy by a JSON round trip through DataContractJsonSerializer; the copy shares
            // no objects with the source and holds only the members this serializer writes.
            var serializer =
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                    typeof(CadRoadReferenceCenterline.CoreSettings.PluginSettings));
            using (var memory = new MemoryStream())
            {
                serializer.WriteObject(memory, source);
                memory.Position = 0;
                var cloned = serializer.ReadObject(memory)
                    as CadRoadReferenceCenterline.CoreSettings.PluginSettings;
                // ReadObject's result is cast with as, so an object of another type comes back as
                // null and is reported by throwing.
                if (cloned == null)
                {
                    throw new InvalidOperationException("无法克隆插件设置。 ");
                }
                return cloned;
            }
        }
    }

    /// <summary>
    /// 真实绘图仪 Canonical Media 的显示和稳定提交值。
    /// </summary>
    public sealed class BatchPlotMediaChoice
    {
        internal BatchPlotMediaChoice(string canonicalName, string localeName)
        {
            // Null names are stored as empty strings, which DisplayName relies on when it checks
            // LocaleName.Length.
            CanonicalName = canonicalName ?? string.Empty;
            LocaleName = localeName ?? string.Empty;
        }

        public string CanonicalName { get; private set; }
        public string LocaleName { get; private set; }

        public string DisplayName
        {
            get
            {
                // The locale name is shown first only when it is non-empty and differs from the
                // canonical name. For example, locale "A4 横向" with canonical "ISO_A4" shows "A4 横向
                // (ISO_A4)", while equal or empty locale names show just the canonical name.
                if (LocaleName.Length != 0 &&
                    !string.Equals(LocaleName, CanonicalName, StringComparison.Ordinal))
                {
                    return LocaleName + " (" + CanonicalName + ")";
                }
                return CanonicalName;
            }
        }
    }

    /// <summary>
    /// WPF 打印输出选择的窗口边界模型。
    /// </summary>
    public sealed class BatchPlotOutputSelectionModel
    {
        /// <summary>
        /// Kept so capability, default extension, media and installed-queue lookups always read the
        /// same inventory the model was built from.
        /// </summary>
        private readonly PlotEnvironmentInventory _inventory;
        private readonly List<string> _devices;
        /// <summary>
        /// Media choices for the currently selected device only; RebuildMedia refills this list
        /// whenever the device changes.
        /// </summary>
        private readonly List<BatchPlotMediaChoice> _media;
        private readonly List<string> _styles;
        private readonly List<PlotEnvironmentDiagnostic> _environmentDiagnostics;

        public BatchPlotOutputSelectionModel(
            PlotEnvironmentInventory inventory,
            BatchPlotOutputSettings recentSettings)
            : this(inventory, recentSettings, null)
        {
        }

        public BatchPlotOutputSelectionModel(
            PlotEnvironmentInventory inventory,
            BatchPlotOutputSettings recentSettings,
            IEnumerable<PlotEnvironmentDiagnostic> environmentDiagnostics)
        {
            _inventory = inventory ?? throw new ArgumentNullException("inventory");
            // Blank or whitespace-only device names are dropped, so they can never be selected,
            // and the device count shown in the status texts comes from this filtered list.
            _devices = inventory.Devices
                .Select(x => x.DeviceName)
                .Where(x => !string.IsNullOrEmpty(x) && x.Trim().Length != 0)
                .ToList();
            _media = new List<BatchPlotMediaChoice>();
            _styles = inventory.ColorDependentStyleSheets.ToList();
            // A null diagnostics sequence becomes an empty list, so the diagnostic count and
            // details are always available.
            _environmentDiagnostics = new List<PlotEnvironmentDiagnostic>(
                environmentDiagnostics ?? new PlotEnvironmentDiagnostic[0]);
            // Reset runs first so RestoreRecent starts from an empty selection; any step it cannot
            // confirm simply leaves the cleared value.
            Reset();
            RestoreRecent(recentSettings);
        }

        public IList<string> Devices
        {
            get { return _devices.AsReadOnly(); }
        }

        public IList<BatchPlotMediaChoice> Media
        {
            get { return _media.AsReadOnly(); }
        }

        public IList<string> ColorDependentStyleSheets
        {
            get { return _styles.AsReadOnly(); }
        }

        public IList<PlotEnvironmentDiagnostic> EnvironmentDiagnostics
        {
            get { return _environmentDiagnostics.AsReadOnly(); }
        }

        /// <summary>
        /// Device counts per capability are taken from the inventory's devices, while the
        /// zero-device check uses the filtered selectable list.
        /// </summary>
        public string EnvironmentStatusText
        {
            get
            {
                if (_devices.Count == 0)
                {
                    return "设备 0；打印禁用（详情见提示）";
                }
                int pdf = _inventory.Devices.Count(x =>
                    x.OutputCapability == PlotDeviceOutputCapability.PdfFile);
                int other = _inventory.Devices.Count(x =>
                    x.OutputCapability == PlotDeviceOutputCapability.OtherFile);
                int unknown = _inventory.Devices.Count(x =>
                    x.OutputCapability == PlotDeviceOutputCapability.Unknown);
                int noFile = _inventory.Devices.Count(x =>
                    x.OutputCapability == PlotDeviceOutputCapability.NoFile);
                return "设备 " + _devices.Count +
                    "；PDF可用 " + pdf +
                    "；其他文件可用 " + other +
                    "；待验证 " + unknown +
                    "；不可用 " + noFile +
                    "；诊断 " + _environmentDiagnostics.Count;
            }
        }

        public string EnvironmentDetailText
        {
            get
            {
                if (_devices.Count == 0)
                {
                    return "AutoCAD 未返回任何真实打印设备；不能开始打印。";
                }
                int pdf = _inventory.Devices.Count(x =>
                    x.OutputCapability == PlotDeviceOutputCapability.PdfFile);
                int other = _inventory.Devices.Count(x =>
                    x.OutputCapability == PlotDeviceOutputCapability.OtherFile);
                // With no PDF-capable and no other-file-capable device, the text states that
                // unknown devices are display-only and printing stays disabled.
                if (pdf + other == 0)
                {
                    return "当前没有经官方能力和合法扩展名确认的文件输出设备；未知设备仅显示，开始打印保持禁用。";
                }
                return "已从当前 AutoCAD 真实环境读取设备、纸张和 CTB；仅已确认文件输出的设备可执行。";
            }
        }

        public string EnvironmentDiagnosticDetails
        {
            get
            {
                // Produces one line per diagnostic in the form "[code] device：message", joined
                // with the platform newline; no diagnostics gives an empty string.
                return string.Join(
                    Environment.NewLine,
                    _environmentDiagnostics.Select(x =>
                        "[" + x.Code + "] " + x.DeviceName + "：" + x.Message)
                        .ToArray());
            }
        }

        public PlotDeviceOutputCapability SelectedDeviceOutputCapability
        {
            get
            {
                PlotDeviceInventoryItem device = FindSelectedInventoryDevice();
                // Returns Unknown both when nothing is selected and when the selected name is not
                // in the inventory.
                return device == null
                    ? PlotDeviceOutputCapability.Unknown
                    : device.OutputCapability;
            }
        }

        public string SelectedOutputExtension
        {
            get
            {
                PlotDeviceInventoryItem device = FindSelectedInventoryDevice();
                return device == null ? string.Empty : device.DefaultFileExtension;
            }
        }

        public PrinterQueueRouteResolution SelectedPrinterQueueRoute
        {
            get
            {
                // Recomputed on every read from the current device name and the inventory's
                // installed queues, so it always follows the latest SelectDevice call.
                return PrinterQueueRouteResolver.ResolveExactPc3(
                    SelectedDeviceName,
                    _inventory.InstalledPrinterQueues);
            }
        }

        public BatchPlotDestinationKind SelectedDestinationKind
        {
            get
            {
                // A successful queue match takes precedence over file output. Without one, any
                // selected device is reported as FileOutput whatever its capability, and no device
                // gives Unconfigured.
                if (SelectedPrinterQueueRoute.IsSuccess)
                {
                    return BatchPlotDestinationKind.PrinterQueueInteractive;
                }
                return string.IsNullOrEmpty(SelectedDeviceName)
                    ? BatchPlotDestinationKind.Unconfigured
                    : BatchPlotDestinationKind.FileOutput;
            }
        }

        public string SelectedDeviceStatusText
        {
            get
            {
                PlotDeviceInventoryItem device = FindSelectedInventoryDevice();
                if (device == null)
                {
                    return EnvironmentStatusText;
                }
                // The queue route is checked before capability, so a device that matches an
                // installed queue is described as a queue submission even if it is also
                // file-capable.
                PrinterQueueRouteResolution route = SelectedPrinterQueueRoute;
                if (route.IsSuccess)
                {
                    return "已精确匹配 Windows 打印队列：" +
                        route.WindowsPrinterQueue +
                        "；将交互提交，不创建输出文件。";
                }
                if (device.OutputCapability == PlotDeviceOutputCapability.PdfFile)
                {
                    return "已确认 PDF 文件输出设备：" + device.DeviceName + "；纸张和 CTB 来自当前 AutoCAD 环境。";
                }
                if (device.OutputCapability == PlotDeviceOutputCapability.OtherFile)
                {
                    return "已确认文件输出设备：" + device.DeviceName +
                        "（" + device.DefaultFileExtension + "）；纸张和 CTB 来自当前 AutoCAD 环境。";
                }
                if (device.OutputCapability == PlotDeviceOutputCapability.Unknown)
                {
                    return "真实设备已显示，但文件输出能力待验证：" + device.DeviceName +
                        (device.Media.Count == 0
                            ? "；设备配置或纸张列表也不可读，不能开始打印。"
                            : "；已读取 " + device.Media.Count + " 个 Canonical Media，但这不能证明文件输出能力，不能开始打印。");
                }
                // Any capability value other than the four handled here falls through to this
                // incomplete-information message.
                if (device.OutputCapability != PlotDeviceOutputCapability.NoFile)
                {
                    return "文件输出设备信息不完整，仅显示不执行：" + device.DeviceName;
                }
                return "物理/非文件输出设备，仅显示不执行：" + device.DeviceName;
            }
        }

        public string SelectedDeviceSummaryText
        {
            get
            {
                // Short form of SelectedDeviceStatusText, using the same order of checks: queue
                // match, then PDF, other file, unknown, and everything else.
                PlotDeviceInventoryItem device = FindSelectedInventoryDevice();
                if (device == null)
                {
                    return EnvironmentStatusText;
                }
                PrinterQueueRouteResolution route = SelectedPrinterQueueRoute;
                if (route.IsSuccess)
                {
                    return "队列可提交：" + route.WindowsPrinterQueue;
                }
                if (device.OutputCapability == PlotDeviceOutputCapability.PdfFile)
                {
                    return "PDF可用：" + device.DeviceName;
                }
                if (device.OutputCapability == PlotDeviceOutputCapability.OtherFile)
                {
                    return "文件输出可用（" + device.DefaultFileExtension + "）：" + device.DeviceName;
                }
                if (device.OutputCapability == PlotDeviceOutputCapability.Unknown)
                {
                    return "待验证（打印禁用）：" + device.DeviceName;
                }
                return "物理/未知设备（打印禁用）：" + device.DeviceName;
            }
        }

        /// <summary>
        /// The setters are private and are fed only from lookup results, so these names always hold
        /// the inventory's own spelling or an empty string.
        /// </summary>
        public string SelectedDeviceName { get; private set; }
        public string SelectedCanonicalMediaName { get; private set; }
        public string SelectedColorDependentStyleSheetName { get; private set; }
        public string RecentSelectionRestoreMessage { get; private set; }

        public void SelectDevice(string deviceName)
        {
            // An unknown name leaves no device selected. The media list is always cleared and
            // rebuilt because media belong to one device, while the CTB choice is kept because it
            // comes from an environment-wide list.
            string device = FindExact(_devices, deviceName);
            SelectedDeviceName = device ?? string.Empty;
            SelectedCanonicalMediaName = string.Empty;
            RebuildMedia(device);
        }

        public void SelectMedia(string canonicalMediaName)
        {
            // The name is trimmed and matched case-insensitively against the current device's
            // media, so SelectDevice must come first; with no device selected the list is empty
            // and the media selection is cleared.
            BatchPlotMediaChoice media = _media.FirstOrDefault(x =>
                string.Equals(x.CanonicalName, Trim(canonicalMediaName), StringComparison.OrdinalIgnoreCase));
            SelectedCanonicalMediaName = media == null ? string.Empty : media.CanonicalName;
        }

        public void SelectColorDependentStyleSheet(string styleSheetName)
        {
            SelectedColorDependentStyleSheetName = FindExact(_styles, styleSheetName) ?? string.Empty;
        }

        public void Reset()
        {
            // RecentSelectionRestoreMessage is left as it is; Reset clears only the three
            // selections and the media list.
            SelectedDeviceName = string.Empty;
            SelectedCanonicalMediaName = string.Empty;
            SelectedColorDependentStyleSheetName = string.Empty;
            _media.Clear();
        }

        public PlotConfigurationResolution ResolveSelection()
        {
            // Resolves in colour-dependent plot-style mode against the same inventory; this is the
            // check BatchPlotOutputPreferenceSession requires before it saves anything.
            return PlotConfigurationResolver.Resolve(
                CreateSettings(),
                _inventory,
                DrawingPlotStyleMode.ColorDependent);
        }

        public BatchPlotOutputSettings CreateSettings()
        {
            // Every derived value (extension, destination, queue, output kind) is recomputed from
            // the current device name at the moment of the call, so the snapshot matches the
            // selection exactly as it stands.
            return new BatchPlotOutputSettings
            {
                DeviceName = SelectedDeviceName,
                CanonicalMediaName = SelectedCanonicalMediaName,
                ColorDependentStyleSheetName = SelectedColorDependentStyleSheetName,
                OutputExtension = SelectedOutputExtension,
                DestinationKind = SelectedDestinationKind,
                WindowsPrinterQueue = SelectedPrinterQueueRoute.WindowsPrinterQueue,
                OutputKind = string.IsNullOrEmpty(SelectedDeviceName)
                    ? BatchPlotOutputKind.Unconfigured
                    : SelectedDeviceOutputCapability == PlotDeviceOutputCapability.PdfFile
                        ? BatchPlotOutputKind.PdfFile
                        : SelectedDeviceOutputCapability == PlotDeviceOutputCapability.OtherFile
                            ? BatchPlotOutputKind.FileOutput
                            : BatchPlotOutputKind.FileOutput
            };
        }

        private void RestoreRecent(BatchPlotOutputSettings recent)
        {
            // The message stays empty both when there is nothing to restore and when every step
            // succeeds; each failed step below sets a message and stops, keeping whatever was
            // already confirmed.
            RecentSelectionRestoreMessage = string.Empty;
            if (recent == null)
            {
                return;
            }
            // A queue record is one saved with kind Unconfigured whose device still resolves
            // exactly to an installed printer queue, matching how the preference session stores
            // queue selections.
            bool queueRecord = recent.OutputKind == BatchPlotOutputKind.Unconfigured &&
                !string.IsNullOrEmpty(recent.DeviceName) &&
                PrinterQueueRouteResolver.ResolveExactPc3(
                    recent.DeviceName,
                    _inventory.InstalledPrinterQueues).IsSuccess;
            // Records of any other kind, such as Unconfigured without a matching queue, are
            // ignored silently and leave the message empty.
            if (!queueRecord &&
                recent.OutputKind != BatchPlotOutputKind.PdfFile &&
                recent.OutputKind != BatchPlotOutputKind.FileOutput)
            {
                return;
            }

            // The saved device name must still exist, after trimming and ignoring case; otherwise
            // nothing is selected.
            string device = FindExact(_devices, recent.DeviceName);
            if (device == null)
            {
                RecentSelectionRestoreMessage = "上次打印设备在当前 AutoCAD 环境中不存在，已清空设备、纸张和 CTB。";
                return;
            }
            SelectDevice(device);
            // Queue records map to OtherFile here, but the check below skips capability whenever
            // the device resolves to a queue.
            var expectedCapability = recent.OutputKind == BatchPlotOutputKind.PdfFile
                ? PlotDeviceOutputCapability.PdfFile
                : PlotDeviceOutputCapability.OtherFile;
            // For example, a device saved as PdfFile that the inventory now reports as Unknown
            // keeps its name selected, while media and CTB are left empty.
            if (!SelectedPrinterQueueRoute.IsSuccess &&
                SelectedDeviceOutputCapability != expectedCapability)
            {
                SelectedCanonicalMediaName = string.Empty;
                SelectedColorDependentStyleSheetName = string.Empty;
                RecentSelectionRestoreMessage = "上次设备的 PDF 输出能力当前无法确认，已保留设备名称并清空纸张和 CTB。";
                return;
            }
            string extension;
            // Only a stored extension that normalises successfully and differs (ignoring case)
            // from the device's current default counts as a change.
            if (PlotFileExtension.TryNormalize(recent.OutputExtension, out extension) &&
                !string.Equals(extension, SelectedOutputExtension, StringComparison.OrdinalIgnoreCase))
            {
                SelectedCanonicalMediaName = string.Empty;
                SelectedColorDependentStyleSheetName = string.Empty;
                RecentSelectionRestoreMessage = "上次设备的文件扩展名已变化，已清空纸张和 CTB。";
                return;
            }
            // A generic file-output record, unlike PDF, is restored only if its stored extension
            // normalises successfully.
            if (!SelectedPrinterQueueRoute.IsSuccess &&
                recent.OutputKind == BatchPlotOutputKind.FileOutput &&
                !PlotFileExtension.TryNormalize(recent.OutputExtension, out extension))
            {
                SelectedCanonicalMediaName = string.Empty;
                SelectedColorDependentStyleSheetName = string.Empty;
                RecentSelectionRestoreMessage = "上次通用文件输出缺少扩展名，已清空纸张和 CTB。";
                return;
            }
            // Media is restored only after the device is confirmed, because SelectMedia searches
            // the media list that SelectDevice just rebuilt.
            SelectMedia(recent.CanonicalMediaName);
            if (string.IsNullOrEmpty(SelectedCanonicalMediaName))
            {
                SelectedColorDependentStyleSheetName = string.Empty;
                RecentSelectionRestoreMessage = "上次纸张在当前设备中不存在，已保留设备并清空纸张和 CTB。";
                return;
            }
            SelectColorDependentStyleSheet(recent.ColorDependentStyleSheetName);
            if (string.IsNullOrEmpty(SelectedColorDependentStyleSheetName))
            {
                RecentSelectionRestoreMessage = "上次 CTB 在当前环境中不存在，已保留设备和纸张并清空 CTB。";
                return;
            }
            // As a last step the restored choice must pass the full resolver. On failure the
            // device stays selected, media and CTB are cleared, and the resolver's message is
            // appended.
            PlotConfigurationResolution resolution = ResolveSelection();
            if (!resolution.IsSuccess)
            {
                SelectedCanonicalMediaName = string.Empty;
                SelectedColorDependentStyleSheetName = string.Empty;
                RecentSelectionRestoreMessage = "上次打印选择无法通过当前环境复验，已清空纸张和 CTB：" + resolution.Message;
            }
        }

        private void RebuildMedia(string deviceName)
        {
            // The list is cleared first, so an empty or unknown device name leaves no media to
            // choose.
            _media.Clear();
            if (string.IsNullOrEmpty(deviceName))
            {
                return;
            }
            // The device is found ignoring case, and the media choices keep the inventory's order.
            PlotDeviceInventoryItem device = _inventory.Devices.FirstOrDefault(x =>
                string.Equals(x.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                return;
            }
            foreach (PlotMediaInventoryItem media in device.Media)
            {
                _media.Add(new BatchPlotMediaChoice(media.CanonicalName, media.LocaleName));
            }
        }

        private PlotDeviceInventoryItem FindSelectedInventoryDevice()
        {
            if (string.IsNullOrEmpty(SelectedDeviceName))
            {
                return null;
            }
            // The first inventory device whose name matches ignoring case is returned, or null if
            // none matches.
            return _inventory.Devices.FirstOrDefault(x =>
                string.Equals(x.DeviceName, SelectedDeviceName, StringComparison.OrdinalIgnoreCase));
        }

        private static string FindExact(IEnumerable<string> values, string desired)
        {
            // Trims the wanted value and returns the list's own entry on a case-insensitive match,
            // or null if none matches. For example, " plotter a.pc3 " returns "Plotter A.pc3" when
            // that entry is listed.
            string trimmed = Trim(desired);
            return values.FirstOrDefault(x =>
                string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase));
        }

        private static string Trim(string value)
        {
            // A null value is treated as an empty string, so lookups with null never throw and
            // simply find nothing.
            return (value ?? string.Empty).Trim();
        }
    }
}
