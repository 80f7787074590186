/*
 * Holds the data types and small helpers that the batch-plot wizard passes around. These cover the
 * drawings it lists, the results of finding and loading inputs, the preview plan, the recognition
 * summary and the response of an execution. BatchPlotWizardExecutionGate asks the wizard state
 * whether it may run, calls the supplied delegate, and records the response on the state only when
 * a result came back. BatchPlotSorter turns wrapped frames into a read-only order that later
 * numbering can follow. BatchPlotFileNames builds a suggested PDF name, adds an optional prefix
 * and looks for a path that is not taken yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>A drawing listed in the wizard and how its frames are recognised.</summary>
    public sealed class BatchPlotWizardDrawing
    {
        public string Path { get; set; }
        public BatchPlotDrawingScope Scope { get; set; }
        public bool IsDxf { get; set; }
        public bool IsDirectInput { get; set; }
        public bool IsCurrentInput { get; set; }
        public bool NeedsRecognition { get; set; }
        public bool HasRetainedCandidates { get; set; }
        public string CurrentOrDefaultSpaceName { get; set; }
    }

    public sealed class BatchPlotWizardExecutionResponse
    {
        public BatchPlotBatchResult Result { get; set; }
        public string LogPath { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Runs an execution only when the wizard's current revision may run, then records it as executed.</summary>
    public static class BatchPlotWizardExecutionGate
    {
        public static BatchPlotWizardExecutionResponse Execute(
            BatchPlotWizardState state,
            Func<BatchPlotWizardExecutionResponse> execute)
        {
            if (state == null) throw new ArgumentNullException("state");
            if (execute == null) throw new ArgumentNullException("execute");
            string message;
            // When CanExecute refuses, its message becomes the exception text and the execute
            // delegate is never called.
            if (!state.CanExecute(out message)) throw new InvalidOperationException(message);
            BatchPlotWizardExecutionResponse response = execute();
            // A null response, or one without a Result, throws before CompleteExecution, so the
            // state is not marked as executed for a run that produced nothing.
            if (response == null || response.Result == null)
                throw new InvalidOperationException("批量打印执行未返回结果。");
            state.CompleteExecution(response);
            return response;
        }
    }

    public sealed class BatchPlotPreviewPlan
    {
        public BatchPlotPreviewPlan(IList<BatchPlotFrame> frames, PdfOutputPlanResult outputPlan, IList<string> errors,
            bool requiresMultiSheet, BatchPlotSessionOptions options)
        {
            // Null frame or error lists become empty arrays, so Frames and Errors are never null
            // and IsValid can read Errors.Count directly.
            Frames = frames ?? new BatchPlotFrame[0];
            OutputPlan = outputPlan;
            Errors = errors ?? new string[0];
            RequiresMultiSheet = requiresMultiSheet;
            Options = options;
        }

        public IList<BatchPlotFrame> Frames { get; private set; }
        public PdfOutputPlanResult OutputPlan { get; private set; }
        public IList<string> Errors { get; private set; }
        public bool RequiresMultiSheet { get; private set; }
        public BatchPlotSessionOptions Options { get; private set; }
        /// <summary>
        /// Validity depends only on the error list; a plan with no frames and no errors still
        /// counts as valid.
        /// </summary>
        public bool IsValid { get { return Errors.Count == 0; } }
    }

    public sealed class BatchPlotRecognitionSummary
    {
        public BatchPlotRecognitionSummary(int detectedCount, int autoIncludedCount, int diagnosticCount,
            int skippedOrWarningCount, string summary, string detail)
        {
            DetectedCount = detectedCount;
            AutoIncludedCount = autoIncludedCount;
            DiagnosticCount = diagnosticCount;
            SkippedOrWarningCount = skippedOrWarningCount;
            Summary = summary ?? string.Empty;
            Detail = detail ?? string.Empty;
        }

        public int DetectedCount { get; private set; }
        public int AutoIncludedCount { get; private set; }
        public int DiagnosticCount { get; private set; }
        public int SkippedOrWarningCount { get; private set; }
        public string Summary { get; private set; }
        public string Detail { get; private set; }
    }

    public sealed class BatchPlotInputDiscoveryResult
    {
        public BatchPlotInputDiscoveryResult(IList<string> files, IList<string> diagnostics)
        {
            Files = files ?? new string[0];
            Diagnostics = diagnostics ?? new string[0];
        }

        public IList<string> Files { get; private set; }
        public IList<string> Diagnostics { get; private set; }
    }

    public sealed class BatchPlotInputLoadResult
    {
        public BatchPlotInputLoadResult(IEnumerable<string> acceptedPaths, IEnumerable<string> diagnostics,
            IEnumerable<FrameRecognitionFileResult> recognitionResults)
        {
            // Each sequence is copied into a new list and wrapped read-only, so later changes to
            // the caller's collections do not show here; a null argument becomes an empty list.
            AcceptedPaths = new List<string>(acceptedPaths ?? new string[0]).AsReadOnly();
            Diagnostics = new List<string>(diagnostics ?? new string[0]).AsReadOnly();
            RecognitionResults = new List<FrameRecognitionFileResult>(
                recognitionResults ?? new FrameRecognitionFileResult[0]).AsReadOnly();
        }

        public IList<string> AcceptedPaths { get; private set; }
        public IList<string> Diagnostics { get; private set; }
        public IList<FrameRecognitionFileResult> RecognitionResults { get; private set; }
    }

    public sealed class BatchPlotFolderLoadResult
    {
        public BatchPlotFolderLoadResult(BatchPlotInputDiscoveryResult discovery, BatchPlotInputLoadResult load)
        {
            Discovery = discovery;
            Load = load;
        }

        public BatchPlotInputDiscoveryResult Discovery { get; private set; }
        public BatchPlotInputLoadResult Load { get; private set; }
    }

    /// <summary>Accepts an existing DWG or DXF drawing as a batch-plot input.</summary>
    public static class BatchPlotInputEligibility
    {
        public static bool TryGetSupportedDrawingPath(string input, out string path, out bool isDxf, out string diagnostic)
        {
            path = string.Empty;
            isDxf = false;
            BatchPrintSourceKind kind;
            // On failure the path, kind and diagnostic are returned exactly as TryResolve set
            // them.
            if (!BatchPrintDocumentEligibility.TryResolve(input, out path, out kind, out diagnostic))
                return false;
            // A source that resolves to something other than a CAD drawing is rejected, and its
            // path is cleared so callers cannot use it by mistake.
            if (kind != BatchPrintSourceKind.CadDrawing)
            {
                diagnostic = "仅支持 DWG、DXF 图纸：" + path;
                path = string.Empty;
                return false;
            }
            // The extension test ignores case, so "Road.DXF" counts as DXF and any other accepted
            // drawing (for example .dwg) does not.
            isDxf = string.Equals(System.IO.Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase);
            return true;
        }
    }

    public sealed class BatchPlotSortItem
    {
        /// <summary>
        /// Index is the frame's recognised position and serves as the final tie-breaker in every
        /// sort mode; a null ManualRank means the user gave no rank.
        /// </summary>
        public BatchPlotSortItem(BatchPlotFrame frame, int index, int? manualRank)
        {
            Frame = frame;
            Index = index;
            ManualRank = manualRank;
        }

        public BatchPlotFrame Frame { get; private set; }
        public int Index { get; private set; }
        public int? ManualRank { get; private set; }
    }

    public sealed class BatchPlotSortingOptions
    {
        public BatchPlotSortMode Mode { get; set; }
        public bool Ascending { get; set; }
        public BatchPlotCoordinateAxis CoordinateAxis { get; set; }
        public double RowTolerance { get; set; }
        public double ColumnTolerance { get; set; }
    }

    /// <summary>
    /// Orders frames: as recognised (file order), by position on the sheet (rows or columns, frames whose row
    /// or column coordinates differ by no more than the tolerance share one), or by the user's manual ranks.
    /// Ties keep the recognised order.
    /// </summary>
    public static class BatchPlotSorter
    {
        public static IList<BatchPlotSortItem> Sort(List<BatchPlotSortItem> items, BatchPlotSortingOptions options)
        {
            if (items == null) throw new ArgumentNullException("items");
            if (options == null) throw new ArgumentNullException("options");
            List<BatchPlotSortItem> sorted;
            if (options.Mode == BatchPlotSortMode.Manual)
            {
                // Unranked items sort as int.MaxValue and so go last, and equal ranks keep
                // recognised order; for example ranks {2, none, 1} at indexes 0, 1, 2 give the
                // order 2, 0, 1.
                sorted = items.OrderBy(x => x.ManualRank ?? int.MaxValue).ThenBy(x => x.Index).ToList();
            }
            else if (options.Mode == BatchPlotSortMode.Coordinate)
            {
                // Axis X groups frames into rows keyed by -MaxY and orders them by MinX inside a
                // row; any other axis groups them into columns keyed by MinX and orders them by
                // -MaxY inside a column.
                bool rows = options.CoordinateAxis == BatchPlotCoordinateAxis.X;
                double tolerance = rows ? options.RowTolerance : options.ColumnTolerance;
                // Rows run from the top down (larger Y first); columns from the left.
                Func<BatchPlotSortItem, double> band = rows ? (Func<BatchPlotSortItem, double>)(x => -x.Frame.MaxY) : (x => x.Frame.MinX);
                Func<BatchPlotSortItem, double> along = rows ? (Func<BatchPlotSortItem, double>)(x => x.Frame.MinX) : (x => -x.Frame.MaxY);
                // Sorting by the band key first lets a single pass split the frames into bands.
                List<BatchPlotSortItem> byBand = items.OrderBy(band).ThenBy(x => x.Index).ToList();
                var bands = new List<List<BatchPlotSortItem>>();
                foreach (BatchPlotSortItem item in byBand)
                {
                    // A new band starts when an item's key exceeds the key of its band's first
                    // item by more than the tolerance; comparing with the first item rather than
                    // the previous one stops a chain of small steps from merging forever. With
                    // tolerance 5 and MaxY values 100, 97, 94, 90, the keys are -100, -97, -94,
                    // -90, which gives the bands {100, 97} and {94, 90}.
                    if (bands.Count == 0 || band(item) - band(bands[bands.Count - 1][0]) > tolerance)
                        bands.Add(new List<BatchPlotSortItem>());
                    bands[bands.Count - 1].Add(item);
                }
                // Inside each band frames are ordered along the other axis, with ties falling back
                // to Index.
                sorted = bands.SelectMany(b => b.OrderBy(along).ThenBy(x => x.Index)).ToList();
            }
            else
            {
                sorted = items.OrderBy(x => x.Index).ToList();
            }
            // Descending order reverses the whole finished list in every mode, including the order
            // of ties and, in manual mode, putting unranked frames first.
            if (!options.Ascending) sorted.Reverse();
            return sorted.AsReadOnly();
        }
    }

    public static class BatchPlotFileNames
    {
        /// <summary>The suggested file of a frame: drawing name and its place in the batch.</summary>
        public static string CreatePdfFileName(BatchPlotFrame frame, int sequence)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            string drawing = System.IO.Path.GetFileNameWithoutExtension(frame.DrawingPath ?? string.Empty);
            // For a frame from "Road.dwg" with sequence 7 this gives "Road_007.pdf"; sequences
            // above 999 use more digits, and a null drawing path gives "_007.pdf".
            return drawing + "_" + sequence.ToString("000", CultureInfo.InvariantCulture) + ".pdf";
        }

        public static string AddPrefix(string fileName, string prefix)
        {
            string clean = (prefix ?? string.Empty).Trim();
            // A null or blank prefix leaves the name unchanged; otherwise the trimmed prefix and
            // an underscore go in front, so "A" and "Road_007.pdf" give "A_Road_007.pdf".
            return clean.Length == 0 ? fileName : clean + "_" + fileName;
        }

        /// <summary>The file in the folder, or the first free "name_002.ext", "name_003.ext", ... when it exists.</summary>
        public static string NextAvailablePath(string directory, string fileName)
        {
            // A null directory combines as an empty one, which leaves a path relative to the
            // current directory.
            string path = System.IO.Path.Combine(directory ?? string.Empty, fileName);
            if (!File.Exists(path)) return path;
            string name = System.IO.Path.GetFileNameWithoutExtension(fileName);
            string extension = System.IO.Path.GetExtension(fileName);
            // Candidates run from _002 to _9999, added after the whole base name, so a taken
            // "Road_007.pdf" next tries "Road_007_002.pdf"; the check only looks for files that
            // already exist and creates nothing.
            for (int attempt = 2; attempt < 10000; attempt++)
            {
                path = System.IO.Path.Combine(directory ?? string.Empty,
                    name + "_" + attempt.ToString("000", CultureInfo.InvariantCulture) + extension);
                if (!File.Exists(path)) return path;
            }
            // This is reached only when every candidate from _002 to _9999 already exists.
            throw new IOException("无法为输出文件分配不冲突的文件名：" + fileName);
        }
    }
}
