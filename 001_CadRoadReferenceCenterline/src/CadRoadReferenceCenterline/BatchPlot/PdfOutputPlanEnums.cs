/*
 * Enumerations used in planning PDF output and in describing plot destinations and device
 * capabilities. PdfOutputPlanErrorCode and the other enums without explicit values are numbered by
 * declaration order from 0, so inserting a member renumbers everything after it.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>How plotted frames are grouped into PDF files (same numbers as BatchPlotPdfMode).</summary>
    public enum PdfOutputPlanMode
    {
        OnePerFrame = 0,
        OnePerDrawing = 1,
        OneCombinedFile = 2
    }

    public enum PdfOutputPlanErrorCode
    {
        NullInput,
        DuplicateSequence,
        MissingDrawingPath,
        InvalidDrawingPath,
        PathTooLong,
        MissingLayout,
        MissingHandle,
        EmptyInput,
        InvalidMode,
        InvalidOutputDirectory,
        InvalidExistingOutputPath,
        InvalidOutputExtension,
        MultiPageFileUnsupported,
        FileNameTooLong
    }

    public enum BatchPlotDestinationKind
    {
        Unconfigured,
        Printer,
        FileOutput,
        /// <summary>
        /// An alias with the same value as FileOutput (2), so PrinterQueueInteractive is 3. Turning
        /// the value 2 back into a name may give either alias.
        /// </summary>
        FileOrPublishEngine = FileOutput,
        PrinterQueueInteractive
    }

    public enum PlotDeviceOutputCapability
    {
        Unknown,
        PdfFile,
        OtherFile,
        NoFile
    }

    public enum DrawingPlotStyleMode
    {
        ColorDependent,
        Named
    }
}
