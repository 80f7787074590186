/*
 * Declares the settings and records for a batch plot session. BatchPlotFrame describes one frame
 * found in a drawing and throws on invalid content. BatchPlotWindowSnapshot keeps a picked partial
 * window together with its own copies of the transform and corner arrays. BatchPlotSessionOptions
 * holds every wizard choice, starts from ResetToDefaults and reports problems as a list of
 * messages rather than throwing. The static helpers check a picked rectangle, place the plot
 * origin from the options and choose the copy count for file or printer output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public enum BatchPlotSortMode
    {
        FileOrder,
        Coordinate,
        Manual
    }

    public enum BatchPlotCoordinateAxis
    {
        /// <summary>Rows from top to bottom, each row from left to right.</summary>
        X,
        /// <summary>Columns from left to right, each column from top to bottom.</summary>
        Y
    }

    /// <summary>Same numbers as PdfOutputPlanMode (the wizard casts one to the other).</summary>
    public enum BatchPlotPdfMode
    {
        /// <summary>
        /// These explicit values must stay equal to the other enum's, since a cast maps by number
        /// and a mismatch would silently select a different output mode.
        /// </summary>
        OnePerFrame = 0,
        OnePerDrawing = 1,
        OneCombinedFile = 2
    }

    public enum BatchPlotRecognitionMode
    {
        Standard,
        Fast,
        Deep,
        ManualSelection
    }

    /// <summary>
    /// Powers of two so that both sources can be combined; the defaults enable both.
    /// </summary>
    [Flags]
    public enum BatchPlotFrameSources
    {
        None = 0,
        BlockReferences = 1,
        ExternalReferences = 2
    }

    public enum BatchPlotDrawingScope
    {
        CurrentOrDefault,
        Model,
        Layouts,
        ModelAndLayouts
    }

    public enum BatchPlotMultiDocumentMode
    {
        UnifiedBatchRecognition,
        PerDrawingRecognition
    }

    public enum BatchPlotPlotAreaMode
    {
        EntireDrawing,
        PartialWindow
    }

    public enum BatchPlotScaleMode
    {
        Fit,
        Custom
    }

    public enum BatchPlotPaperUnit
    {
        Millimeters,
        Inches
    }

    public enum BatchPlotOffsetBase
    {
        PrintableArea,
        PaperEdge
    }

    /// <summary>One recognised frame: the window of a drawing space that is plotted as one sheet.</summary>
    public sealed class BatchPlotFrame
    {
        /// <summary>
        /// The preview marker compares this with the active drawing's file name to decide whether
        /// the frame is drawn.
        /// </summary>
        public string DrawingPath { get; set; }
        public string SpaceName { get; set; }
        public string EntityHandle { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// Whether this frame is plotted; the preview also uses it to choose between the red and
        /// yellow outline.
        /// </summary>
        public bool Print { get; set; }
        public string Note { get; set; }
        public long SourceFileLength { get; set; }
        public DateTime SourceLastWriteTimeUtc { get; set; }

        /// <summary>
        /// Throws on the first problem found. Whitespace-only text counts as missing, and the
        /// bounds must be finite with positive width and height, so a zero-width frame fails.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(DrawingPath) || DrawingPath.Trim().Length == 0)
                throw new InvalidOperationException("图框缺少图纸路径。");
            if (string.IsNullOrEmpty(SpaceName) || SpaceName.Trim().Length == 0)
                throw new InvalidOperationException("图框缺少布局名：" + DrawingPath);
            if (string.IsNullOrEmpty(EntityHandle) || EntityHandle.Trim().Length == 0)
                throw new InvalidOperationException("图框缺少Handle：" + DrawingPath);
            if (!IsFinite(MinX) || !IsFinite(MinY) || !IsFinite(MaxX) || !IsFinite(MaxY) || MaxX <= MinX || MaxY <= MinY)
                throw new InvalidOperationException("图框范围无效：" + DrawingPath + " / " + EntityHandle);
        }

        /// <summary>
        /// Shared check used by the other types in this file; NaN and both infinities count as not
        /// finite.
        /// </summary>
        internal static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    /// <summary>A partial window picked in the drawing: WCS bounds plus the UCS it was picked in.</summary>
    public sealed class BatchPlotWindowSnapshot
    {
        /// <summary>
        /// Must hold 16 finite values for IsValid to pass.
        /// </summary>
        private readonly double[] _ucsToWcs;
        /// <summary>
        /// Must hold 8 finite values for IsValid to pass.
        /// </summary>
        private readonly double[] _orientedWcsCorners;

        public BatchPlotWindowSnapshot(double minX, double minY, double maxX, double maxY, double[] ucsToWcs,
            DateTime capturedUtc, string drawingPath, string spaceName, double[] orientedWcsCorners)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            // Cloned so that later changes to the caller's array cannot alter the snapshot. A null
            // array becomes an empty one, which makes IsValid false instead of throwing.
            _ucsToWcs = (double[])(ucsToWcs ?? new double[0]).Clone();
            CapturedUtc = capturedUtc;
            // Null text is stored as empty.
            DrawingPath = drawingPath ?? string.Empty;
            SpaceName = spaceName ?? string.Empty;
            _orientedWcsCorners = (double[])(orientedWcsCorners ?? new double[0]).Clone();
        }

        public double MinX { get; private set; }
        public double MinY { get; private set; }
        public double MaxX { get; private set; }
        public double MaxY { get; private set; }
        public DateTime CapturedUtc { get; private set; }
        public string DrawingPath { get; private set; }
        public string SpaceName { get; private set; }
        public IEnumerable<double> UcsToWcs { get { return _ucsToWcs; } }
        public IEnumerable<double> OrientedWcsCorners { get { return _orientedWcsCorners; } }

        /// <summary>
        /// Every condition must hold: finite bounds with positive size, and both arrays at their
        /// expected length with only finite values.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return BatchPlotFrame.IsFinite(MinX) && BatchPlotFrame.IsFinite(MinY)
                    && BatchPlotFrame.IsFinite(MaxX) && BatchPlotFrame.IsFinite(MaxY)
                    && MaxX > MinX && MaxY > MinY
                    && _ucsToWcs.Length == 16 && _ucsToWcs.All(BatchPlotFrame.IsFinite)
                    && _orientedWcsCorners.Length == 8 && _orientedWcsCorners.All(BatchPlotFrame.IsFinite);
            }
        }

        /// <summary>
        /// Closed-interval overlap, so touching counts: a window from 0 to 10 in X intersects a
        /// range from 10 to 20. An invalid window never intersects anything.
        /// </summary>
        public bool Intersects(double minX, double minY, double maxX, double maxY)
        {
            return IsValid && minX <= MaxX && maxX >= MinX && minY <= MaxY && maxY >= MinY;
        }
    }

    public static class BatchPlotWindowGeometry
    {
        private const double Tolerance = 1e-9;

        /// <summary>
        /// The corners may come in any order, since only the absolute side lengths are tested; each
        /// side must exceed 1e-9.
        /// </summary>
        public static bool IsNonDegenerateUcsRectangle(double x1, double y1, double x2, double y2)
        {
            return BatchPlotFrame.IsFinite(x1) && BatchPlotFrame.IsFinite(y1)
                && BatchPlotFrame.IsFinite(x2) && BatchPlotFrame.IsFinite(y2)
                && Math.Abs(x2 - x1) > Tolerance && Math.Abs(y2 - y1) > Tolerance;
        }
    }

    /// <summary>The wizard's session options: recognition, order, output and plot settings.</summary>
    public sealed class BatchPlotSessionOptions
    {
        public BatchPlotSessionOptions()
        {
            // Defaults are set only in ResetToDefaults, so a new object and a reset one hold the
            // same values.
            ResetToDefaults();
        }

        public BatchPlotSortMode SortMode { get; set; }
        public BatchPlotPdfMode PdfMode { get; set; }
        public BatchPlotRecognitionMode RecognitionMode { get; set; }
        public BatchPlotFrameSources FrameSources { get; set; }
        public bool SortAscending { get; set; }
        public BatchPlotCoordinateAxis CoordinateAxis { get; set; }
        public double RowTolerance { get; set; }
        public double ColumnTolerance { get; set; }
        public string OutputDirectory { get; set; }
        public string FileNamePrefix { get; set; }
        public BatchPlotDrawingScope DefaultDrawingScope { get; set; }
        public BatchPlotPlotAreaMode PlotAreaMode { get; set; }
        public BatchPlotWindowSnapshot PartialWindow { get; set; }
        public BatchPlotMultiDocumentMode MultiDocumentMode { get; set; }
        public BatchPlotScaleMode ScaleMode { get; set; }
        public BatchPlotPaperUnit PaperUnit { get; set; }
        public double ScaleNumerator { get; set; }
        public double ScaleDenominator { get; set; }
        public bool CenterPlot { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public BatchPlotOffsetBase OffsetBase { get; set; }
        public int Copies { get; set; }
        public bool IncludeSubdirectories { get; set; }
        public bool PrintByFile { get; set; }
        public bool ShowPrintExtents { get; set; }
        public bool PrintToFile { get; set; }
        public bool MergePdf { get; set; }
        public bool MarkRecognizedFrames { get; set; }

        public BatchPlotSessionOptions Clone()
        {
            // Shallow copy: every member is a value or a string except PartialWindow, which the
            // clone shares with the original. The snapshot's properties have private setters.
            return (BatchPlotSessionOptions)MemberwiseClone();
        }

        public void ResetToDefaults()
        {
            SortMode = BatchPlotSortMode.FileOrder;
            PdfMode = BatchPlotPdfMode.OnePerFrame;
            RecognitionMode = BatchPlotRecognitionMode.Standard;
            FrameSources = BatchPlotFrameSources.BlockReferences | BatchPlotFrameSources.ExternalReferences;
            SortAscending = true;
            CoordinateAxis = BatchPlotCoordinateAxis.X;
            // Row and column tolerances start at 10; Validate accepts any finite value from 0
            // upward.
            RowTolerance = 10d;
            ColumnTolerance = 10d;
            OutputDirectory = string.Empty;
            FileNamePrefix = string.Empty;
            DefaultDrawingScope = BatchPlotDrawingScope.CurrentOrDefault;
            PlotAreaMode = BatchPlotPlotAreaMode.EntireDrawing;
            PartialWindow = null;
            MultiDocumentMode = BatchPlotMultiDocumentMode.UnifiedBatchRecognition;
            ScaleMode = BatchPlotScaleMode.Fit;
            PaperUnit = BatchPlotPaperUnit.Millimeters;
            // A 1:1 custom scale, which Validate checks only when ScaleMode is not Fit.
            ScaleNumerator = 1d;
            ScaleDenominator = 1d;
            CenterPlot = true;
            OffsetX = 0d;
            OffsetY = 0d;
            OffsetBase = BatchPlotOffsetBase.PrintableArea;
            // One copy, inside the 1 to 999 range that Validate enforces.
            Copies = 1;
            IncludeSubdirectories = false;
            PrintByFile = true;
            ShowPrintExtents = false;
            PrintToFile = true;
            MergePdf = false;
            MarkRecognizedFrames = true;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first; an empty list means no problem
        /// was found. Only an interactive printer queue may lack an output directory.
        /// </summary>
        public IList<string> Validate(BatchPlotDestinationKind destinationKind)
        {
            List<string> errors = new List<string>();
            if (destinationKind != BatchPlotDestinationKind.PrinterQueueInteractive
                && (string.IsNullOrEmpty(OutputDirectory) || OutputDirectory.Trim().Length == 0))
                errors.Add("请选择输出目录。");
            if (Copies < 1 || Copies > 999)
                errors.Add("打印份数必须在 1 到 999 之间。");
            // The scale is checked only in non-Fit modes and the offsets only when not centring,
            // so leftover values in unused fields do not block a run.
            if (ScaleMode != BatchPlotScaleMode.Fit
                && (!BatchPlotFrame.IsFinite(ScaleNumerator) || !BatchPlotFrame.IsFinite(ScaleDenominator)
                    || ScaleNumerator <= 0d || ScaleDenominator <= 0d))
                errors.Add("自定义打印比例必须为正数。");
            if (!CenterPlot && (!BatchPlotFrame.IsFinite(OffsetX) || !BatchPlotFrame.IsFinite(OffsetY)))
                errors.Add("打印偏移必须为有限数值。");
            // PartialWindow mode needs a snapshot that passes IsValid; the snapshot's drawing and
            // space are not checked here.
            if (PlotAreaMode == BatchPlotPlotAreaMode.PartialWindow && (PartialWindow == null || !PartialWindow.IsValid))
                errors.Add("部分区域模式需要先框选有效区域。");
            // A tolerance of zero is allowed; negatives, NaN and infinities are not.
            if (!BatchPlotFrame.IsFinite(RowTolerance) || !BatchPlotFrame.IsFinite(ColumnTolerance)
                || RowTolerance < 0d || ColumnTolerance < 0d)
                errors.Add("行/列容差必须为非负数。");
            return errors;
        }
    }

    public sealed class BatchPlotResolvedOrigin
    {
        /// <summary>
        /// When the resolver sets Centered to true, it also sets X and Y to 0.
        /// </summary>
        public BatchPlotResolvedOrigin(bool centered, double x, double y)
        {
            Centered = centered;
            X = x;
            Y = y;
        }

        public bool Centered { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
    }

    /// <summary>Where the plotted window lands on the sheet: centred, or at the chosen offset.</summary>
    public static class BatchPlotPlotOriginResolver
    {
        public static BatchPlotResolvedOrigin Resolve(BatchPlotSessionOptions options, double minX, double minY, double maxX, double maxY)
        {
            if (options == null) throw new ArgumentNullException("options");
            // The window must be finite with positive size, otherwise ArgumentException is thrown;
            // the origin itself comes from the options alone.
            if (!BatchPlotFrame.IsFinite(minX) || !BatchPlotFrame.IsFinite(minY) || !BatchPlotFrame.IsFinite(maxX)
                || !BatchPlotFrame.IsFinite(maxY) || maxX <= minX || maxY <= minY)
                throw new ArgumentException("打印窗口范围无效。");
            if (options.CenterPlot) return new BatchPlotResolvedOrigin(true, 0d, 0d);
            return new BatchPlotResolvedOrigin(false, options.OffsetX, options.OffsetY);
        }
    }

    public static class BatchPlotEngineCopies
    {
        /// <summary>A file holds one copy; a printer queue gets the chosen number of copies.</summary>
        public static int Resolve(bool plotToFile, int copies)
        {
            // When plotToFile is true, the copies argument is ignored and not validated.
            return plotToFile ? 1 : BatchPlotQueueCopies.RequireValid(copies);
        }
    }
}
