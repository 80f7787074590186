/*
 * Declares the read-only contract the environment capture reads from and two optional extra
 * sources that capture detects by type test. Also declares the error codes returned by plot
 * configuration resolution.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System.Collections.Generic;

    /// <summary>Read-only facts of the current plot environment and drawing.</summary>
    public interface IPlotEnvironmentSource
    {
        DrawingPlotStyleMode GetDrawingPlotStyleMode();
        IEnumerable<string> GetPlotDeviceNames();
        IEnumerable<PlotMediaInventoryItem> GetMediaForDevice(string deviceName);
        PlotDeviceOutputCapability GetOutputCapability(string deviceName);
        IEnumerable<string> GetPlotStyleSheetNames();
    }

    /// <summary>
    /// A source that also implements this lets capture recover a PDF capability from the device's
    /// default extension.
    /// </summary>
    public interface IPlotDeviceFileExtensionSource
    {
        string GetDefaultFileExtension(string deviceName);
    }

    /// <summary>
    /// Without this interface the inventory has no installed queues, so no PC3 device can route to
    /// a queue.
    /// </summary>
    public interface IWindowsPrinterQueueSource
    {
        IEnumerable<string> GetInstalledPrinterQueues();
    }

    public enum PlotConfigurationErrorCode
    {
        None,
        InvalidConfiguration,
        NamedPlotStyleUnsupported,
        DeviceMissing,
        DeviceOutputCapabilityUnknown,
        DeviceOutputKindMismatch,
        MediaMissing,
        StyleModeMismatch,
        ColorStyleMissing
    }
}
