/*
 * Holds the result of reading one drawing file: its status, a message, the recognized candidates,
 * the diagnostics and two version code strings. Both constructors turn null strings into empty
 * strings and null sequences into empty lists. The input sequences are copied into new lists and
 * exposed read-only, so later changes to the caller's collections do not show through.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// 单文件读取状态和候选结果。
    /// </summary>
    public sealed class FrameRecognitionFileResult
    {
        private readonly ReadOnlyCollection<FrameRecognitionCandidate> _candidates;
        private readonly ReadOnlyCollection<FrameRecognitionDiagnostic> _diagnostics;

        /// <summary>
        /// Used when no version information is known; both version codes become empty strings.
        /// </summary>
        public FrameRecognitionFileResult(
            string drawingPath,
            FrameRecognitionFileStatus status,
            string message,
            IEnumerable<FrameRecognitionCandidate> candidates,
            IEnumerable<FrameRecognitionDiagnostic> diagnostics)
            : this(
                drawingPath,
                status,
                message,
                candidates,
                diagnostics,
                string.Empty,
                string.Empty)
        {
        }

        public FrameRecognitionFileResult(
            string drawingPath,
            FrameRecognitionFileStatus status,
            string message,
            IEnumerable<FrameRecognitionCandidate> candidates,
            IEnumerable<FrameRecognitionDiagnostic> diagnostics,
            string fileVersionCode,
            string hostVersionCode)
        {
            DrawingPath = drawingPath ?? string.Empty;
            Status = status;
            Message = message ?? string.Empty;
            // Copying into a new List detaches the result from the caller's sequence, and
            // AsReadOnly keeps consumers from changing it.
            _candidates = new List<FrameRecognitionCandidate>(
                candidates ?? new FrameRecognitionCandidate[0]).AsReadOnly();
            _diagnostics = new List<FrameRecognitionDiagnostic>(
                diagnostics ?? new FrameRecognitionDiagnostic[0]).AsReadOnly();
            FileVersionCode = fileVersionCode ?? string.Empty;
            HostVersionCode = hostVersionCode ?? string.Empty;
        }

        public string DrawingPath { get; private set; }

        public FrameRecognitionFileStatus Status { get; private set; }

        public string Message { get; private set; }

        /// <summary>
        /// Typed as IList but backed by a ReadOnlyCollection, so Add, Remove or setting an element
        /// throws NotSupportedException.
        /// </summary>
        public IList<FrameRecognitionCandidate> Candidates
        {
            get { return _candidates; }
        }

        public IList<FrameRecognitionDiagnostic> Diagnostics
        {
            get { return _diagnostics; }
        }

        public string FileVersionCode { get; private set; }

        public string HostVersionCode { get; private set; }
    }
}
