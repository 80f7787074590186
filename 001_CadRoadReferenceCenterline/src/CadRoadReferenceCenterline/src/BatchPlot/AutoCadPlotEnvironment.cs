/*
 * Answers plot-environment questions for one database and one template PlotSettings: plot style
 * mode, plot devices, media per device, a device's file-output capability and default extension,
 * plot style sheets and Windows printer queues. Every query runs through Execute, which wraps
 * failures in PlotEnvironmentApiException labelled with the operation, except AutoCAD
 * user-cancellation statuses, which pass through unchanged. GetPlotDeviceNames also fills a cached
 * device list, and IsKnownDevice reads that list when device configs are probed, so capability and
 * extension queries made before any device enumeration see an empty list. Capture and Resolve hand
 * this adapter to PlotEnvironmentCatalog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing.Printing;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public sealed class AutoCadPlotEnvironmentAdapter :
        IPlotEnvironmentSource,
        IPlotDeviceFileExtensionSource,
        IWindowsPrinterQueueSource
    {
        private readonly Database _database;
        private readonly PlotSettings _template;
        private readonly PlotSettingsValidator _validator;
        /// <summary>
        /// Only GetPlotDeviceNames writes this list; IsKnownDevice reads it.
        /// </summary>
        private readonly List<string> _knownDeviceNames = new List<string>();

        public AutoCadPlotEnvironmentAdapter(Database database, PlotSettings template)
        {
            _database = database ?? throw new ArgumentNullException("database");
            _template = template ?? throw new ArgumentNullException("template");
            // The validator is read once here and reused for every query on this instance.
            _validator = PlotSettingsValidator.Current;
        }

        public DrawingPlotStyleMode GetDrawingPlotStyleMode()
        {
            // A true PlotStyleMode maps to color-dependent plot styles, and false maps to named
            // styles.
            return Execute("读取 DWG 打印样式模式", () => _database.PlotStyleMode ? DrawingPlotStyleMode.ColorDependent : DrawingPlotStyleMode.Named);
        }

        public IEnumerable<string> GetPlotDeviceNames()
        {
            return Execute("枚举当前 AutoCAD 打印设备", () =>
            {
                // The lists are refreshed against the template before the device list is read.
                _validator.RefreshLists(_template);
                var names = Copy(_validator.GetPlotDeviceList());
                // The cache is replaced, not appended to, so repeated enumeration does not pile up
                // duplicates.
                _knownDeviceNames.Clear();
                _knownDeviceNames.AddRange(names);
                return names;
            });
        }

        public IEnumerable<PlotMediaInventoryItem> GetMediaForDevice(string deviceName)
        {
            // Whitespace-only names are rejected too; for example "  " trims to length 0.
            if (string.IsNullOrEmpty(deviceName) || deviceName.Trim().Length == 0) throw new ArgumentException("打印设备名不能为空。", "deviceName");
            return Execute("枚举打印设备的 Canonical Media：" + deviceName, () =>
            {
                var inventory = new List<PlotMediaInventoryItem>();
                // The device is switched on a disposable copy, so the shared template keeps its
                // own device.
                using (var probe = new PlotSettings(_template.ModelType))
                {
                    probe.CopyFrom(_template);
                    _validator.SetPlotConfigurationName(probe, deviceName, null);
                    _validator.RefreshLists(probe);
                    StringCollection canonicalNames = _validator.GetCanonicalMediaNameList(probe);
                    // A null media list gives an empty inventory, not an error.
                    if (canonicalNames == null) return inventory;
                    foreach (string canonicalName in canonicalNames)
                    {
                        // Null entries are skipped; each canonical name is paired with its
                        // localized display name from the same probe.
                        if (canonicalName == null) continue;
                        string localeName = _validator.GetLocaleMediaName(probe, canonicalName);
                        inventory.Add(new PlotMediaInventoryItem(canonicalName, localeName));
                    }
                }
                return inventory;
            });
        }

        public PlotDeviceOutputCapability GetOutputCapability(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName) || deviceName.Trim().Length == 0) throw new ArgumentException("打印设备名不能为空。", "deviceName");
            return Execute("读取打印设备的文件输出能力：" + deviceName, () =>
            {
                // With no config the result is Unknown. Otherwise the result is classified from
                // whether PlotToFileCapability is non-zero, together with the default extension.
                // Unknown is also the fallback value passed to the probe.
                return WithDevicePlotConfig(deviceName, config => config == null
                    ? PlotDeviceOutputCapability.Unknown
                    : PlotDeviceCapabilityClassifier.Classify(
                        (uint)config.PlotToFileCapability != 0u,
                        config.DefaultFileExtension),
                    PlotDeviceOutputCapability.Unknown);
            });
        }

        public string GetDefaultFileExtension(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName) || deviceName.Trim().Length == 0) throw new ArgumentException("打印设备名不能为空。", "deviceName");
            return Execute("读取打印设备默认文件扩展名：" + deviceName, () =>
            {
                // The empty string is both the result for a null config and the fallback when no
                // config can be read.
                return WithDevicePlotConfig(deviceName,
                    config => config == null ? string.Empty : config.DefaultFileExtension,
                    string.Empty);
            });
        }

        private T WithDevicePlotConfig<T>(string deviceName, Func<PlotConfig, T> read, T unavailable)
        {
            // The probe gets a reader for the current config, the template's own configuration
            // name, the known-device test, a setter for the current config, the caller's read
            // function, the fallback value, and a test that recognizes an uninitialized current
            // config.
            return RestorablePlotDeviceConfigProbe.ReadWithFallback(
                deviceName,
                () => PlotConfigManager.CurrentConfig,
                _template.PlotConfigurationName,
                IsKnownDevice,
                name => PlotConfigManager.SetCurrentConfig(name),
                read,
                unavailable,
                IsUninitializedCurrentConfig);
        }

        private bool IsKnownDevice(string deviceName)
        {
            foreach (string knownName in _knownDeviceNames)
            {
                // Matching is case-insensitive, against the list cached by the last
                // GetPlotDeviceNames call.
                if (string.Equals(knownName, deviceName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsUninitializedCurrentConfig(System.Exception exception)
        {
            var autoCadException = exception as Autodesk.AutoCAD.Runtime.Exception;
            // Only an AutoCAD exception with AbortedBegin counts as an uninitialized current
            // config; every other exception returns false.
            return autoCadException != null && autoCadException.ErrorStatus == ErrorStatus.AbortedBegin;
        }

        public IEnumerable<string> GetPlotStyleSheetNames()
        {
            return Execute("枚举当前 AutoCAD 打印样式表", () =>
            {
                // The lists are refreshed against the template, as for device enumeration, before
                // the style sheets are read.
                _validator.RefreshLists(_template);
                return Copy(_validator.GetPlotStyleSheetList());
            });
        }

        public IEnumerable<string> GetInstalledPrinterQueues()
        {
            return Execute("Enumerate installed Windows printer queues", () =>
            {
                var results = new List<string>();
                // Empty queue names are dropped.
                foreach (string queue in PrinterSettings.InstalledPrinters)
                {
                    if (!string.IsNullOrEmpty(queue)) results.Add(queue);
                }
                return results;
            });
        }

        public PlotEnvironmentSnapshot Capture()
        {
            return PlotEnvironmentCatalog.Capture(this);
        }

        public PlotConfigurationResolution Resolve(BatchPlotOutputSettings settings)
        {
            return PlotEnvironmentCatalog.Resolve(settings, this);
        }

        private static List<string> Copy(StringCollection values)
        {
            var results = new List<string>();
            // A null collection gives an empty list, and null entries are left out.
            if (values == null) return results;
            foreach (string value in values)
            {
                if (value != null) results.Add(value);
            }
            return results;
        }

        private static T Execute<T>(string operation, Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                // User cancellation is rethrown as is, so callers can tell it apart from an API
                // failure.
                if (IsCancellation(exception.ErrorStatus)) throw;
                throw new PlotEnvironmentApiException(operation, "AutoCAD ErrorStatus=" + exception.ErrorStatus + "; " + exception.Message, exception);
            }
            catch (PlotEnvironmentApiException)
            {
                // Exceptions that are already wrapped, for example from a nested Execute, are not
                // wrapped a second time.
                throw;
            }
            catch (System.Exception exception)
            {
                // Any other exception is wrapped with its type name and message, and the original
                // is kept as the inner exception.
                throw new PlotEnvironmentApiException(operation, exception.GetType().Name + ": " + exception.Message, exception);
            }
        }

        private static bool IsCancellation(ErrorStatus status)
        {
            // These five user-driven statuses are treated as cancellation.
            return status == ErrorStatus.UserBreak ||
                   status == ErrorStatus.UserExited ||
                   status == ErrorStatus.UserRejectedChanges ||
                   status == ErrorStatus.UserRejectedOperation ||
                   status == ErrorStatus.UserIgnoredChanges;
        }
    }
}
