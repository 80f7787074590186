/*
 * Holds the editable state of one batch plot wizard session: the frames to plot, the drawings they
 * come from, stored recognition results per drawing, non-DWG document items, session options and
 * the output device selection. Most mutators end in MarkBatchChanged, which raises a revision
 * counter (or defers the bump inside a BeginBatchUpdate scope) and clears cancellation.
 * CompleteExecution records which revision ran, so IsCurrentRevisionExecuted shows whether
 * anything changed afterwards. Input drawings are flagged NeedsRecognition, the caller runs
 * recognition, and ApplyDirectRecognitionResults replaces that drawing's wizard-created frames. A
 * shared list of normalized source paths ranks drawings and documents when ordering frames,
 * documents and recognition inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public sealed class BatchPlotWizardState
    {
        /// <summary>
        /// Selection model owned for the whole session; it is reset and resolved in place and never
        /// replaced.
        /// </summary>
        private readonly BatchPlotOutputSelectionModel _outputSelection;
        /// <summary>
        /// Every frame in the session, whether passed to the constructor, added by the caller or
        /// created from recognition; the list index is the tie-break position handed to the sorter.
        /// </summary>
        private readonly List<BatchPlotFrame> _frames;
        /// <summary>
        /// One entry per drawing, matched by BatchPlotPathKey equivalence, carrying its input
        /// flags, scope, chosen space and whether recognition is still due.
        /// </summary>
        private readonly List<BatchPlotWizardDrawing> _drawings;
        /// <summary>
        /// ReplaceRecognitionResult keeps at most one result per equivalent drawing path;
        /// IsVerifiedRecognitionFrame looks up candidates here.
        /// </summary>
        private readonly List<FrameRecognitionFileResult> _recognitionResults;
        /// <summary>
        /// Document items; a pending item has no pages and is not approved, and that pair is the
        /// marker the probe and enable methods look for.
        /// </summary>
        private readonly List<BatchPrintItem> _documentItems;
        /// <summary>
        /// Accumulates across loads and probes; only ClearDocumentSources empties it.
        /// </summary>
        private readonly List<string> _documentDiagnostics;
        /// <summary>
        /// Identities of frames this class built from recognition results; clearing a drawing
        /// removes only these, so frames supplied by the caller survive re-recognition.
        /// </summary>
        private readonly List<string> _directRecognitionFrameKeys;
        /// <summary>
        /// Identities the user turned off, compared ignoring case; ToBatchPlotFrame checks it so a
        /// re-created frame keeps Print false.
        /// </summary>
        private readonly HashSet<string> _excludedFrameKeys;
        /// <summary>
        /// Keyed by frame reference, not identity, so a re-created frame has no rank; ranks start
        /// at 0 and are rewritten as a whole by SetManualRanksForVisibleOrder.
        /// </summary>
        private readonly Dictionary<BatchPlotFrame, int> _manualRanks;
        /// <summary>
        /// May be null, in which case TrySaveValidatedOutputPreference reports that nothing was
        /// saved.
        /// </summary>
        private readonly BatchPlotOutputPreferenceSession _outputPreferenceSession;
        /// <summary>
        /// Normalized paths of drawing and document sources in the user's order; a path's index
        /// here is its source rank.
        /// </summary>
        private readonly List<string> _sourceOrder;
        /// <summary>
        /// Raised by ApplyBatchChanged; it wraps to 0 after long.MaxValue.
        /// </summary>
        private long _revision;
        /// <summary>
        /// Revision captured by CompleteExecution; -1 matches no revision, so nothing counts as
        /// executed.
        /// </summary>
        private long _executedRevision;
        /// <summary>
        /// Nesting depth of open BeginBatchUpdate scopes; changes are deferred while it is above 0.
        /// </summary>
        private int _batchUpdateDepth;
        /// <summary>
        /// Set when a change arrives inside a scope, so the outermost EndBatchUpdate applies one
        /// bump for all of them.
        /// </summary>
        private bool _batchChangePending;

        /// <summary>
        /// Windows shell natural string comparison; only NaturalFileNameCompare calls it, and it
        /// falls back to ordinal comparison when the DLL or entry point cannot be found.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(string left, string right);

        /// <summary>
        /// Builds a session with no preference session, so saving the validated output preference
        /// always reports failure.
        /// </summary>
        public BatchPlotWizardState(BatchPlotOutputSelectionModel outputSelection, IEnumerable<BatchPlotFrame> initialFrames)
            : this(outputSelection, initialFrames, null)
        {
        }

        /// <summary>
        /// Null frames are skipped and each remaining frame registers its drawing as a retained,
        /// non-input drawing. Construction never calls MarkBatchChanged, so the session starts at
        /// revision 0.
        /// </summary>
        public BatchPlotWizardState(
            BatchPlotOutputSelectionModel outputSelection,
            IEnumerable<BatchPlotFrame> initialFrames,
            BatchPlotOutputPreferenceSession outputPreferenceSession)
        {
            _outputSelection = outputSelection ?? throw new ArgumentNullException(nameof(outputSelection));
            _frames = new List<BatchPlotFrame>();
            _drawings = new List<BatchPlotWizardDrawing>();
            _recognitionResults = new List<FrameRecognitionFileResult>();
            _documentItems = new List<BatchPrintItem>();
            _documentDiagnostics = new List<string>();
            _directRecognitionFrameKeys = new List<string>();
            _excludedFrameKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _manualRanks = new Dictionary<BatchPlotFrame, int>();
            _outputPreferenceSession = outputPreferenceSession;
            _sourceOrder = new List<string>();
            // Options must exist before the loop because MarkRetainedDrawing reads
            // Options.DefaultDrawingScope for each new drawing.
            Options = new BatchPlotSessionOptions();
            // With the revision at 0, -1 keeps IsCurrentRevisionExecuted false until
            // CompleteExecution runs.
            _executedRevision = -1L;
            foreach (BatchPlotFrame frame in initialFrames ?? new BatchPlotFrame[0])
            {
                if (frame == null)
                {
                    continue;
                }
                _frames.Add(frame);
                MarkRetainedDrawing(frame);
            }
        }

        public BatchPlotSessionOptions Options { get; private set; }

        /// <summary>
        /// Rejects undefined enum values; choosing Manual seeds or completes the manual ranks
        /// before the equality check, so reassigning Manual still gives unranked frames a rank.
        /// </summary>
        public BatchPlotSortMode SortMode
        {
            get
            {
                return Options.SortMode;
            }
            set
            {
                if (!Enum.IsDefined(typeof(BatchPlotSortMode), value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }
                if (value == BatchPlotSortMode.Manual)
                {
                    // Runs while Options.SortMode still holds the previous mode, so a first seed
                    // captures the order the user was looking at.
                    EnsureManualRanks();
                }
                if (Options.SortMode == value)
                {
                    return;
                }
                Options.SortMode = value;
                MarkBatchChanged();
            }
        }

        /// <summary>
        /// This and the following option setters write through to Options and skip equal values, so
        /// reassigning a value does not raise the revision.
        /// </summary>
        public BatchPlotPdfMode PdfMode
        {
            get
            {
                return Options.PdfMode;
            }
            set
            {
                if (Options.PdfMode == value)
                {
                    return;
                }
                Options.PdfMode = value;
                MarkBatchChanged();
            }
        }

        public BatchPlotRecognitionMode RecognitionMode
        {
            get
            {
                return Options.RecognitionMode;
            }
            set
            {
                if (Options.RecognitionMode == value)
                {
                    return;
                }
                Options.RecognitionMode = value;
                MarkBatchChanged();
            }
        }

        public bool SortAscending
        {
            get
            {
                return Options.SortAscending;
            }
            set
            {
                if (Options.SortAscending == value)
                {
                    return;
                }
                Options.SortAscending = value;
                MarkBatchChanged();
            }
        }

        public BatchPlotCoordinateAxis CoordinateAxis
        {
            get
            {
                return Options.CoordinateAxis;
            }
            set
            {
                if (Options.CoordinateAxis == value)
                {
                    return;
                }
                Options.CoordinateAxis = value;
                MarkBatchChanged();
            }
        }

        /// <summary>
        /// Compared ordinally, so a change only in letter case still counts as a change and raises
        /// the revision.
        /// </summary>
        public string OutputDirectory
        {
            get
            {
                return Options.OutputDirectory;
            }
            set
            {
                if (string.Equals(Options.OutputDirectory, value, StringComparison.Ordinal))
                {
                    return;
                }
                Options.OutputDirectory = value;
                MarkBatchChanged();
            }
        }

        public string FileNamePrefix
        {
            get
            {
                return Options.FileNamePrefix;
            }
            set
            {
                if (string.Equals(Options.FileNamePrefix, value, StringComparison.Ordinal))
                {
                    return;
                }
                Options.FileNamePrefix = value;
                MarkBatchChanged();
            }
        }

        /// <summary>
        /// Set by Cancel; any applied change or a reset of options clears it again.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Stays true after later edits; use IsCurrentRevisionExecuted to tell whether the executed
        /// plan is stale.
        /// </summary>
        public bool HasExecuted { get; private set; }

        public long Revision
        {
            get
            {
                return _revision;
            }
        }

        public long ExecutedRevision
        {
            get
            {
                return _executedRevision;
            }
        }

        /// <summary>
        /// For example, executing at revision 5 and then changing a frame gives revision 6, and
        /// this becomes false.
        /// </summary>
        public bool IsCurrentRevisionExecuted
        {
            get
            {
                return _executedRevision == _revision;
            }
        }

        public BatchPlotWizardExecutionResponse ExecutionResponse { get; private set; }

        /// <summary>
        /// Read-only wrapper over the live list, so it shows later additions; the frame objects
        /// inside can still be changed.
        /// </summary>
        public IList<BatchPlotFrame> Frames
        {
            get
            {
                return _frames.AsReadOnly();
            }
        }

        public IList<BatchPlotWizardDrawing> Drawings
        {
            get
            {
                return _drawings.AsReadOnly();
            }
        }

        public IList<FrameRecognitionFileResult> RecognitionResults
        {
            get { return _recognitionResults.AsReadOnly(); }
        }

        /// <summary>
        /// Each read builds a new list ordered by source rank, then by sequence within one source.
        /// </summary>
        public IList<BatchPrintItem> DocumentItems
        {
            get { return OrderDocuments(_documentItems).AsReadOnly(); }
        }

        public IList<string> DocumentDiagnostics
        {
            get { return _documentDiagnostics.AsReadOnly(); }
        }

        /// <summary>
        /// New items are numbered from 1 in the displayed order, so gaps vanish: approved items
        /// with sequences 2 and 5 become 1 and 2. The stored items keep their own numbers.
        /// </summary>
        public IList<BatchPrintItem> ApprovedDocumentItems
        {
            get
            {
                List<BatchPrintItem> approved = OrderDocuments(_documentItems.Where(
                    delegate(BatchPrintItem item) { return item != null && item.IsApproved; }));
                List<BatchPrintItem> renumbered = new List<BatchPrintItem>(approved.Count);
                for (int i = 0; i < approved.Count; i++)
                {
                    renumbered.Add(new BatchPrintItem(
                        i + 1, approved[i].Source, approved[i].Pages, approved[i].SuggestedFileName, true));
                }
                return renumbered.AsReadOnly();
            }
        }

        public BatchPlotOutputSelectionModel OutputSelection
        {
            get
            {
                return _outputSelection;
            }
        }

        /// <summary>
        /// Snapshots the options, lets the caller edit them in place, and compares with
        /// OptionsEqual; a change counts only if it shows up in the fields OptionsEqual compares.
        /// </summary>
        public bool UpdateOptions(Action<BatchPlotSessionOptions> update)
        {
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            BatchPlotSessionOptions before = Options.Clone();
            update(Options);
            if (OptionsEqual(before, Options))
            {
                return false;
            }

            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Dispose the returned scope to end it; nested scopes defer all changes until the
        /// outermost one ends, which then raises the revision once.
        /// </summary>
        public IDisposable BeginBatchUpdate()
        {
            _batchUpdateDepth++;
            return new BatchUpdateScope(this);
        }

        public bool UpdateOutputSelection(
            string deviceName, string canonicalMediaName, string colorDependentStyleSheetName)
        {
            // The previous values are captured so the result depends on what the model actually
            // selected, not on the arguments passed in.
            string previousDevice = _outputSelection.SelectedDeviceName;
            string previousMedia = _outputSelection.SelectedCanonicalMediaName;
            string previousStyleSheet = _outputSelection.SelectedColorDependentStyleSheetName;

            // The device is reselected only when it differs ignoring case (a null name compares as
            // empty); media and style sheet are always passed on.
            if (!string.Equals(previousDevice, deviceName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                _outputSelection.SelectDevice(deviceName);
            }

            _outputSelection.SelectMedia(canonicalMediaName);
            _outputSelection.SelectColorDependentStyleSheet(colorDependentStyleSheetName);

            // A request the model rejects or stores as the same value is not a change and leaves
            // the revision alone.
            bool changed = !string.Equals(
                    previousDevice, _outputSelection.SelectedDeviceName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    previousMedia, _outputSelection.SelectedCanonicalMediaName, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    previousStyleSheet,
                    _outputSelection.SelectedColorDependentStyleSheetName,
                    StringComparison.OrdinalIgnoreCase);
            if (!changed)
            {
                return false;
            }

            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Resets the device selection as well as the options and approvals; the revision rises
        /// once if the selection, plan state or options were not already at their defaults.
        /// </summary>
        public void ResetSessionToDefaults()
        {
            BatchPlotSessionOptions before = Options.Clone();
            // Both snapshots are taken before the reset, because afterwards the state is always at
            // its defaults.
            bool hadPlanState = HasNonDefaultPlanState();
            bool hadOutputSelection =
                !string.IsNullOrEmpty(_outputSelection.SelectedDeviceName) ||
                !string.IsNullOrEmpty(_outputSelection.SelectedCanonicalMediaName) ||
                !string.IsNullOrEmpty(_outputSelection.SelectedColorDependentStyleSheetName);

            _outputSelection.Reset();

            ResetOptionsAndApprovals();
            if (hadOutputSelection || hadPlanState || !OptionsEqual(before, Options))
            {
                MarkBatchChanged();
            }
        }

        /// <summary>
        /// DWG sources are skipped because drawings go through the input methods, and a source id
        /// that is already loaded is skipped. Each other source is probed; only available results
        /// become approved items with the probed pages.
        /// </summary>
        public BatchPrintDocumentLoadResult AddDocumentFilesAndProbe(
            IEnumerable<string> paths, Func<BatchPrintSourceSnapshot, DocumentPdfProbeResult> probe)
        {
            if (probe == null)
            {
                throw new ArgumentNullException(nameof(probe));
            }

            BatchPrintDocumentDiscoveryResult discovery = BatchPrintDocumentDiscovery.DiscoverFiles(paths);
            List<BatchPrintItem> accepted = new List<BatchPrintItem>();
            List<string> diagnostics = new List<string>(discovery.Diagnostics);
            foreach (BatchPrintSourceSnapshot source in discovery.Sources)
            {
                if (source.SourceKind == BatchPrintSourceKind.Dwg)
                {
                    continue;
                }
                if (FindDocument(source.SourceId) != null)
                {
                    continue;
                }

                DocumentPdfProbeResult result;
                try
                {
                    result = probe(source);
                }
                catch (Exception exception)
                {
                    // Recoverable file errors and InvalidOperationException become diagnostics and
                    // the loop moves to the next source; any other exception propagates to the
                    // caller.
                    if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception)
                        && !(exception is InvalidOperationException))
                    {
                        throw;
                    }
                    diagnostics.Add(Path.GetFileName(source.FullPath) + " 探测失败：" + exception.Message);
                    continue;
                }
                // A null or unavailable result is reported and the file is not added at all,
                // unlike AddDocumentFiles, which keeps it as pending.
                if (result == null || !result.IsAvailable)
                {
                    diagnostics.Add(Path.GetFileName(source.FullPath) + " 不可输出：" +
                        (result == null ? "探测未返回结果。" : result.Diagnostic));
                    continue;
                }

                BatchPrintItem item = new BatchPrintItem(
                    NextDocumentSequence(), source, result.Pages,
                    Path.GetFileNameWithoutExtension(source.FullPath), true);
                _documentItems.Add(item);
                // Registers the source so documents take a rank beside drawings in the shared
                // order.
                EnsureSourceOrder(source.FullPath);
                accepted.Add(item);
            }

            // Diagnostics are kept even when nothing was accepted, but the revision only moves
            // when an item was added.
            _documentDiagnostics.AddRange(diagnostics);
            if (accepted.Count > 0)
            {
                MarkBatchChanged();
            }
            return new BatchPrintDocumentLoadResult(accepted, diagnostics);
        }

        /// <summary>
        /// Adds supported non-DWG sources without probing them.
        /// The documents remain excluded until <see cref="ProbePendingDocumentFiles"/> verifies them.
        /// </summary>
        public BatchPrintDocumentLoadResult AddDocumentFiles(IEnumerable<string> paths)
        {
            // Uses the same discovery, DWG skip and duplicate-id rules as
            // AddDocumentFilesAndProbe, but never calls a probe.
            BatchPrintDocumentDiscoveryResult discovery = BatchPrintDocumentDiscovery.DiscoverFiles(paths);
            List<BatchPrintItem> accepted = new List<BatchPrintItem>();
            List<string> diagnostics = new List<string>(discovery.Diagnostics);
            foreach (BatchPrintSourceSnapshot source in discovery.Sources)
            {
                if (source.SourceKind == BatchPrintSourceKind.Dwg)
                {
                    continue;
                }
                if (FindDocument(source.SourceId) != null)
                {
                    continue;
                }

                // Empty pages and no approval together mark the item as pending for
                // ProbePendingDocumentFiles.
                BatchPrintItem item = new BatchPrintItem(
                    NextDocumentSequence(), source, new BatchPrintPageToken[0],
                    Path.GetFileNameWithoutExtension(source.FullPath), false);
                _documentItems.Add(item);
                EnsureSourceOrder(source.FullPath);
                accepted.Add(item);
            }

            _documentDiagnostics.AddRange(diagnostics);
            if (accepted.Count > 0)
            {
                MarkBatchChanged();
            }
            return new BatchPrintDocumentLoadResult(accepted, diagnostics);
        }

        /// <summary>
        /// Probes pending documents whose source type is enabled. Available sources are
        /// approved; failed probes remain pending for a later refresh.
        /// </summary>
        public BatchPrintDocumentLoadResult ProbePendingDocumentFiles(
            Func<BatchPrintSourceSnapshot, DocumentPdfProbeResult> probe,
            Func<BatchPrintSourceSnapshot, bool> isSourceEnabled)
        {
            if (probe == null)
            {
                throw new ArgumentNullException(nameof(probe));
            }
            if (isSourceEnabled == null)
            {
                throw new ArgumentNullException(nameof(isSourceEnabled));
            }

            List<BatchPrintItem> accepted = new List<BatchPrintItem>();
            List<string> diagnostics = new List<string>();
            // The filter is copied to an array because the loop replaces list elements by index,
            // which would break a live enumeration of the list.
            foreach (BatchPrintItem pending in _documentItems
                .Where(delegate(BatchPrintItem item)
                {
                    return item != null && !item.IsApproved && item.Pages.Count == 0;
                })
                .ToArray())
            {
                // A source whose type is disabled is skipped without a diagnostic and stays
                // pending.
                if (!isSourceEnabled(pending.Source))
                {
                    continue;
                }

                DocumentPdfProbeResult result;
                try
                {
                    result = probe(pending.Source);
                }
                catch (Exception exception)
                {
                    if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception)
                        && !(exception is InvalidOperationException))
                    {
                        throw;
                    }
                    diagnostics.Add(Path.GetFileName(pending.Source.FullPath)
                        + " 探测失败：" + exception.Message);
                    continue;
                }

                if (result == null || !result.IsAvailable)
                {
                    diagnostics.Add(Path.GetFileName(pending.Source.FullPath) + " 不可输出：" +
                        (result == null ? "探测未返回结果。" : result.Diagnostic));
                    continue;
                }

                // The replacement keeps the pending item's sequence and suggested name, so its
                // place in the order does not change.
                int index = _documentItems.IndexOf(pending);
                BatchPrintItem verified = new BatchPrintItem(
                    pending.Sequence, pending.Source, result.Pages, pending.SuggestedFileName, true);
                _documentItems[index] = verified;
                accepted.Add(verified);
            }

            _documentDiagnostics.AddRange(diagnostics);
            if (accepted.Count > 0)
            {
                MarkBatchChanged();
            }
            return new BatchPrintDocumentLoadResult(accepted, diagnostics);
        }

        public BatchPrintDocumentLoadResult AddDocumentFolderAndProbe(
            string folderPath, bool recursive, Func<BatchPrintSourceSnapshot, DocumentPdfProbeResult> probe)
        {
            if (probe == null)
            {
                throw new ArgumentNullException(nameof(probe));
            }
            // The folder is discovered here and each file is then discovered again by
            // AddDocumentFilesAndProbe. Folder diagnostics come first in the returned result, but
            // only the file-level diagnostics are added to DocumentDiagnostics.
            BatchPrintDocumentDiscoveryResult discovery = BatchPrintDocumentDiscovery.DiscoverFolder(
                folderPath, recursive);
            BatchPrintDocumentLoadResult loaded = AddDocumentFilesAndProbe(
                discovery.Sources.Select(delegate(BatchPrintSourceSnapshot source) { return source.FullPath; }), probe);
            List<string> diagnostics = new List<string>(discovery.Diagnostics);
            diagnostics.AddRange(loaded.Diagnostics);
            return new BatchPrintDocumentLoadResult(loaded.AcceptedItems, diagnostics);
        }

        /// <summary>
        /// Returns false only for an unknown id and true when nothing needed to change. Unlike
        /// SetDocumentSourceTypeEnabled, this can approve a pending item that has no pages.
        /// </summary>
        public bool SetDocumentApproval(string sourceId, bool approved)
        {
            BatchPrintItem item = FindDocument(sourceId);
            if (item == null)
            {
                return false;
            }

            int index = _documentItems.IndexOf(item);
            if (item.IsApproved == approved)
            {
                return true;
            }
            // Items are replaced through WithApproval rather than changed in place.
            _documentItems[index] = item.WithApproval(approved);
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Only frames held by this session are accepted. Turning a frame off records its identity,
        /// so the exclusion survives re-recognition; turning it back on removes the record.
        /// </summary>
        public bool SetFrameApproval(BatchPlotFrame frame, bool approved)
        {
            if (frame == null || !_frames.Contains(frame))
            {
                return false;
            }
            if (frame.Print == approved)
            {
                return true;
            }
            frame.Print = approved;
            string identity = FrameIdentity(frame);
            if (approved)
            {
                _excludedFrameKeys.Remove(identity);
            }
            else
            {
                _excludedFrameKeys.Add(identity);
            }
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Enabling sets Print only for frames whose matching recognition candidate has a verified
        /// outer border. _excludedFrameKeys is left alone, so this can print a frame the user
        /// excluded while its exclusion key stays recorded.
        /// </summary>
        public bool SetFrameSourceTypeEnabled(BatchPlotFrame frame, bool enabled)
        {
            if (frame == null || !_frames.Contains(frame))
            {
                return false;
            }
            bool approved = enabled && IsVerifiedRecognitionFrame(frame);
            if (frame.Print == approved)
            {
                return true;
            }
            frame.Print = approved;
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Returns false only for an unknown id; pending items are left as they are and still
        /// report success.
        /// </summary>
        public bool SetDocumentSourceTypeEnabled(string sourceId, bool enabled)
        {
            BatchPrintItem item = FindDocument(sourceId);
            if (item == null)
            {
                return false;
            }
            if (!item.IsApproved && item.Pages.Count == 0)
            {
                // Leave unverified probes untouched so they remain eligible for a later probe.
                return true;
            }
            int index = _documentItems.IndexOf(item);
            if (item.IsApproved == enabled)
            {
                return true;
            }
            _documentItems[index] = item.WithApproval(enabled);
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// The source's rank is dropped only when no drawing or other document still uses the same
        /// path.
        /// </summary>
        public bool RemoveDocumentSource(string sourceId)
        {
            BatchPrintItem item = FindDocument(sourceId);
            if (item == null || !_documentItems.Remove(item))
            {
                return false;
            }
            RemoveSourceOrderIfUnused(item.Source.FullPath);
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Diagnostics are cleared in both branches, but the revision only rises when there were
        /// items to remove.
        /// </summary>
        public void ClearDocumentSources()
        {
            if (_documentItems.Count == 0)
            {
                _documentDiagnostics.Clear();
                return;
            }
            // Paths are captured before clearing because RemoveSourceOrderIfUnused checks the
            // remaining items for each path.
            string[] paths = _documentItems.Select(delegate(BatchPrintItem x) { return x.Source.FullPath; }).ToArray();
            _documentItems.Clear();
            _documentDiagnostics.Clear();
            foreach (string path in paths)
            {
                RemoveSourceOrderIfUnused(path);
            }
            MarkBatchChanged();
        }

        /// <summary>
        /// Matches the source id ignoring case and returns the first match, or null.
        /// </summary>
        private BatchPrintItem FindDocument(string sourceId)
        {
            return _documentItems.FirstOrDefault(delegate(BatchPrintItem item)
            {
                return item != null && string.Equals(item.Source.SourceId, sourceId, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Uses the maximum plus one rather than the count, so removals never cause reuse:
        /// sequences 1 and 3 give 4; an empty list gives 1.
        /// </summary>
        private long NextDocumentSequence()
        {
            if (_documentItems.Count == 0)
            {
                return 1L;
            }
            return _documentItems.Max(delegate(BatchPrintItem item) { return item.Sequence; }) + 1L;
        }

        /// <summary>
        /// Without a preference session, reports an unsaved result with an empty message.
        /// </summary>
        public BatchPlotOutputPreferenceSaveResult TrySaveValidatedOutputPreference()
        {
            return _outputPreferenceSession == null
                ? new BatchPlotOutputPreferenceSaveResult(false, string.Empty)
                : _outputPreferenceSession.TrySaveValidatedSelection(_outputSelection);
        }

        /// <summary>
        /// A null or empty drawingPath summarizes every drawing. Candidate counts come from stored
        /// results, and included counts come from frames this class created from recognition. The
        /// returned text is a one-line summary, followed by up to six diagnostic details when there
        /// are any.
        /// </summary>
        public BatchPlotRecognitionSummary GetRecognitionSummary(string drawingPath)
        {
            List<FrameRecognitionFileResult> files = _recognitionResults
                .Where(delegate(FrameRecognitionFileResult result)
                {
                    return result != null && (string.IsNullOrEmpty(drawingPath)
                        || BatchPlotPathKey.AreEquivalent(result.DrawingPath, drawingPath));
                })
                .ToList();
            // Counts every candidate returned, including ones outside the drawing's selected
            // spaces that were never made into frames.
            int detectedCount = files.Sum(delegate(FrameRecognitionFileResult result)
            {
                return result.Candidates == null ? 0 : result.Candidates.Count;
            });
            List<BatchPlotFrame> directFrames = _frames
                .Where(delegate(BatchPlotFrame frame)
                {
                    return frame != null
                        && (string.IsNullOrEmpty(drawingPath)
                            || BatchPlotPathKey.AreEquivalent(frame.DrawingPath, drawingPath))
                        && _directRecognitionFrameKeys.Any(delegate(string key)
                        {
                            return string.Equals(
                                key, FrameIdentity(frame), StringComparison.OrdinalIgnoreCase);
                        });
                })
                .ToList();
            int autoIncludedCount = directFrames.Count(delegate(BatchPlotFrame frame)
            {
                return frame.Print && IsVerifiedRecognitionFrame(frame);
            });
            List<FrameRecognitionDiagnostic> diagnostics = files
                .SelectMany(delegate(FrameRecognitionFileResult result)
                {
                    return result.Diagnostics ?? new FrameRecognitionDiagnostic[0];
                })
                .Where(delegate(FrameRecognitionDiagnostic item) { return item != null; })
                .ToList();
            // The first result with a status other than Succeeded decides the failure text.
            FrameRecognitionFileResult failure = files.FirstOrDefault(delegate(FrameRecognitionFileResult result)
            {
                return result.Status != FrameRecognitionFileStatus.Succeeded;
            });
            HashSet<string> diagnosticHandles = new HashSet<string>(diagnostics
                .Where(delegate(FrameRecognitionDiagnostic item) { return !string.IsNullOrEmpty(item.EntityHandle); })
                .Select(delegate(FrameRecognitionDiagnostic item) { return item.EntityHandle; }),
                StringComparer.OrdinalIgnoreCase);
            // A wizard-created frame that is not auto-included is counted as skipped only if no
            // diagnostic already names its entity handle, so one entity is not counted twice.
            int recognizedWithoutCandidate = directFrames.Count(delegate(BatchPlotFrame frame)
            {
                return (!frame.Print || !IsVerifiedRecognitionFrame(frame))
                    && !diagnosticHandles.Contains(frame.EntityHandle ?? string.Empty);
            });
            int skippedOrWarningCount = diagnostics.Count + recognizedWithoutCandidate;
            // Groups by code ignoring case, most frequent first and ties by code. For codes A×4,
            // B×1, C×2 and D×1 the order is A, C, B, D, and the summary lists A, C and B.
            List<System.Linq.IGrouping<string, FrameRecognitionDiagnostic>> diagnosticGroups = diagnostics
                .GroupBy(delegate(FrameRecognitionDiagnostic item) { return item.Code ?? string.Empty; },
                         StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(delegate(System.Linq.IGrouping<string, FrameRecognitionDiagnostic> group)
                {
                    return group.Count();
                })
                .ThenBy(delegate(System.Linq.IGrouping<string, FrameRecognitionDiagnostic> group)
                {
                    return group.Key;
                }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            string diagnosticSummary = string.Join("，", diagnosticGroups
                .Take(3)
                .Select(delegate(System.Linq.IGrouping<string, FrameRecognitionDiagnostic> group)
                {
                    return DiagnosticLabel(group.Key) + " " + group.Count();
                })
                .ToArray());
            // Priority of the headline: a failed result, then no results at all, then zero
            // candidates, then the counts.
            string summary = failure != null
                ? "识别失败：" + (string.IsNullOrEmpty(failure.Message) ? "请查看详情" : failure.Message)
                : files.Count == 0
                    ? "尚未识别"
                    : detectedCount == 0
                        ? "未识别到有效图框"
                        : "识别候选 " + detectedCount + "；自动纳入 " + autoIncludedCount;
            if (skippedOrWarningCount > 0)
            {
                summary += "；跳过/警告 " + skippedOrWarningCount
                    + (diagnosticSummary.Length == 0 ? string.Empty : "（" + diagnosticSummary + "）");
            }
            // Up to two diagnostics from each group and six in total; in the A, C, B, D example
            // the detail shows A, A, C, C, B, D.
            string detail = string.Join(" | ", diagnosticGroups
                .SelectMany(delegate(System.Linq.IGrouping<string, FrameRecognitionDiagnostic> group)
                {
                    return group.Take(2);
                })
                .Take(6)
                .Select(delegate(FrameRecognitionDiagnostic item)
                {
                    return (item.Code ?? string.Empty) + " " + (item.Message ?? string.Empty)
                        + " [" + (item.EntityHandle ?? string.Empty) + "]";
                })
                .ToArray());
            return new BatchPlotRecognitionSummary(
                detectedCount, autoIncludedCount, diagnostics.Count, skippedOrWarningCount,
                summary, detail.Length == 0 ? summary : (summary + Environment.NewLine + detail));
        }

        /// <summary>
        /// Returns the number of distinct input paths whose recognition was discarded; the revision
        /// moves only if that is above zero.
        /// </summary>
        public int InvalidateRecognitionInputs()
        {
            int invalidated = InvalidateRecognitionInputsCore();
            if (invalidated > 0) MarkBatchChanged();
            return invalidated;
        }

        /// <summary>
        /// Unlike the RecognitionMode setter, this also discards recognition output for every input
        /// drawing, and it raises the revision even when there are no inputs. An unchanged mode
        /// returns 0 and changes nothing.
        /// </summary>
        public int SetRecognitionModeAndInvalidate(BatchPlotRecognitionMode mode)
        {
            if (!Enum.IsDefined(typeof(BatchPlotRecognitionMode), mode))
                throw new ArgumentOutOfRangeException("mode");
            if (Options.RecognitionMode == mode) return 0;
            Options.RecognitionMode = mode;
            int invalidated = InvalidateRecognitionInputsCore();
            MarkBatchChanged();
            return invalidated;
        }

        /// <summary>
        /// Only direct and current inputs are touched; retained-only drawings keep their frames.
        /// Paths are made distinct first, then every matching drawing entry is flagged for
        /// recognition.
        /// </summary>
        private int InvalidateRecognitionInputsCore()
        {
            List<string> invalidatedPaths = _drawings
                .Where(delegate(BatchPlotWizardDrawing drawing)
                {
                    return drawing.IsDirectInput || drawing.IsCurrentInput;
                })
                .Select(delegate(BatchPlotWizardDrawing drawing) { return drawing.Path; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (string path in invalidatedPaths)
            {
                ClearDirectRecognitionArtifacts(path);
            }

            foreach (BatchPlotWizardDrawing drawing in _drawings)
            {
                if (drawing.IsDirectInput || drawing.IsCurrentInput)
                {
                    drawing.NeedsRecognition = true;
                }
            }
            return invalidatedPaths.Count;
        }

        /// <summary>
        /// Applies the scope to every drawing, retained-only ones included, but only recognition
        /// inputs lose their frames and are queued again. Changing just the default still counts as
        /// a change.
        /// </summary>
        public bool SetDefaultDrawingScopeAndInvalidate(BatchPlotDrawingScope scope)
        {
            if (!Enum.IsDefined(typeof(BatchPlotDrawingScope), scope))
                throw new ArgumentOutOfRangeException("scope");
            bool changed = !(Options.DefaultDrawingScope == scope);
            Options.DefaultDrawingScope = scope;
            foreach (BatchPlotWizardDrawing drawing in _drawings)
            {
                if (drawing.Scope == scope)
                {
                    continue;
                }
                drawing.Scope = scope;
                changed = true;
                if (!drawing.IsDirectInput && !drawing.IsCurrentInput)
                {
                    continue;
                }
                ClearDirectRecognitionArtifacts(drawing.Path);
                drawing.NeedsRecognition = true;
            }
            if (changed) MarkBatchChanged();
            return changed;
        }

        /// <summary>
        /// Maps the known diagnostic codes, ignoring case, to fixed display labels, with two codes
        /// sharing one label. Unknown codes are shown as they are and an empty code gets a generic
        /// label.
        /// </summary>
        private static string DiagnosticLabel(string code)
        {
            if (string.Equals(code, "NoVerifiedFrameBorder", StringComparison.OrdinalIgnoreCase))
                return "未找到真实外框";
            if (string.Equals(code, "UncommonFrameAspectRatio", StringComparison.OrdinalIgnoreCase))
                return "图幅比例需核对";
            if (string.Equals(code, "FrameBorderNotOuterExtent", StringComparison.OrdinalIgnoreCase))
                return "主外框范围不符";
            if (string.Equals(code, "AmbiguousFrameBorders", StringComparison.OrdinalIgnoreCase))
                return "存在歧义外框";
            if (string.Equals(code, "SpatialFilterReadFailed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(code, "ClipCutsVerifiedFrameBorder", StringComparison.OrdinalIgnoreCase))
                return "裁剪边界异常";
            if (string.Equals(code, "NestedBlockRequiresDeep", StringComparison.OrdinalIgnoreCase))
                return "需要深度识别";
            return string.IsNullOrEmpty(code) ? "其他诊断" : code;
        }

        /// <summary>
        /// Resets options and approvals but keeps the device selection; the revision does not move
        /// if nothing was non-default.
        /// </summary>
        public void ResetToDefaults()
        {
            BatchPlotSessionOptions before = Options.Clone();
            bool hadPlanState = HasNonDefaultPlanState();
            ResetOptionsAndApprovals();
            if (!hadPlanState && OptionsEqual(before, Options))
            {
                return;
            }
            MarkBatchChanged();
        }

        /// <summary>
        /// Options are reset first so each drawing picks up the new default scope. Every frame's
        /// Print is recomputed from verification, so a frame with no matching candidate ends up
        /// false. Pending documents stay pending and all others are approved.
        /// </summary>
        private void ResetOptionsAndApprovals()
        {
            Options.ResetToDefaults();
            foreach (BatchPlotWizardDrawing drawing in _drawings)
            {
                drawing.Scope = Options.DefaultDrawingScope;
            }
            _excludedFrameKeys.Clear();
            foreach (BatchPlotFrame frame in _frames)
            {
                frame.Print = IsVerifiedRecognitionFrame(frame);
            }
            for (int i = 0; i < _documentItems.Count; i++)
            {
                if (!_documentItems[i].IsApproved && _documentItems[i].Pages.Count == 0)
                {
                    continue;
                }
                _documentItems[i] = _documentItems[i].WithApproval(true);
            }
            _manualRanks.Clear();
            IsCancelled = false;
        }

        /// <summary>
        /// Used for constructor frames: an existing drawing is only marked as having retained
        /// candidates, and a new one is neither an input nor due for recognition. DXF is detected
        /// from the extension.
        /// </summary>
        private void MarkRetainedDrawing(BatchPlotFrame frame)
        {
            EnsureSourceOrder(frame.DrawingPath);
            BatchPlotWizardDrawing existing = FindDrawing(frame.DrawingPath);
            if (existing != null)
            {
                existing.HasRetainedCandidates = true;
                return;
            }

            _drawings.Add(new BatchPlotWizardDrawing
            {
                Path = frame.DrawingPath,
                Scope = Options.DefaultDrawingScope,
                IsDxf = string.Equals(Path.GetExtension(frame.DrawingPath), ".dxf", StringComparison.OrdinalIgnoreCase),
                IsDirectInput = false,
                NeedsRecognition = false,
                HasRetainedCandidates = true
            });
        }

        // Adding or updating a DWG never creates a recognition result. The caller must
        // run recognition separately and then call ApplyDirectRecognitionResults.
        public void AddInputFiles(IEnumerable<string> paths, bool isDxf)
        {
            // Blank paths are skipped. A known drawing that is not yet a direct input is promoted
            // and queued for recognition, and its DXF flag is left unchanged. New drawings take
            // the default scope.
            bool changed = false;
            foreach (string path in paths ?? new string[0])
            {
                if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
                {
                    continue;
                }

                string key = BatchPlotPathKey.Normalize(path);
                var existing = _drawings.FirstOrDefault(delegate(BatchPlotWizardDrawing x)
                {
                    return string.Equals(
                        BatchPlotPathKey.Normalize(x.Path), key, StringComparison.OrdinalIgnoreCase);
                });
                if (existing != null)
                {
                    if (!existing.IsDirectInput)
                    {
                        existing.IsDirectInput = true;
                        existing.NeedsRecognition = true;
                        changed = true;
                    }
                    EnsureSourceOrder(existing.Path);
                    continue;
                }
                _drawings.Add(new BatchPlotWizardDrawing
                {
                    Path = path,
                    Scope = Options.DefaultDrawingScope,
                    IsDxf = isDxf,
                    HasRetainedCandidates = false,
                    IsDirectInput = true,
                    NeedsRecognition = true
                });
                EnsureSourceOrder(path);
                changed = true;
            }
            if (changed)
            {
                MarkBatchChanged();
            }
        }

        /// <summary>
        /// recognize receives the whole state, not the path. It is called once after each accepted
        /// path is added, and its results are applied at once. Paths repeated within this call are
        /// skipped.
        /// </summary>
        public BatchPlotInputLoadResult AddInputFilesAndRecognize(
            IEnumerable<string> paths,
            Func<BatchPlotWizardState, IList<FrameRecognitionFileResult>> recognize)
        {
            if (recognize == null)
            {
                throw new ArgumentNullException("recognize");
            }

            List<string> accepted = new List<string>();
            List<string> diagnostics = new List<string>();
            List<FrameRecognitionFileResult> recognitionResults = new List<FrameRecognitionFileResult>();
            foreach (string input in paths ?? new string[0])
            {
                string path;
                bool isDxf;
                string diagnostic;
                // Unsupported inputs are skipped; a diagnostic is recorded only when the
                // eligibility check returns one.
                if (!BatchPlotInputEligibility.TryGetSupportedDrawingPath(input, out path, out isDxf, out diagnostic))
                {
                    if (!string.IsNullOrEmpty(diagnostic))
                    {
                        diagnostics.Add(diagnostic);
                    }
                    continue;
                }
                if (ContainsEquivalentPath(accepted, path))
                {
                    continue;
                }

                accepted.Add(path);
                AddInputFiles(new[] { path }, isDxf);
                try
                {
                    IList<FrameRecognitionFileResult> results = recognize(this) ?? new FrameRecognitionFileResult[0];
                    ApplyDirectRecognitionResults(results);
                    foreach (FrameRecognitionFileResult result in results)
                    {
                        if (result == null) continue;
                        recognitionResults.Add(result);
                        if (result.Status != FrameRecognitionFileStatus.Succeeded
                            && !string.IsNullOrEmpty(result.Message))
                        {
                            diagnostics.Add(result.DrawingPath + "：" + result.Message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Keep the input and record a failed result when recognition throws.
                    FrameRecognitionFileResult failure = new FrameRecognitionFileResult(
                        path,
                        FrameRecognitionFileStatus.Failed,
                        exception.Message,
                        new FrameRecognitionCandidate[0],
                        new FrameRecognitionDiagnostic[0]);
                    ApplyDirectRecognitionResults(new[] { failure });
                    recognitionResults.Add(failure);
                    diagnostics.Add(path + "：" + exception.Message);
                }
            }
            return new BatchPlotInputLoadResult(
                accepted, diagnostics, recognitionResults);
        }

        /// <summary>
        /// Same list as GetRecognitionInputPaths.
        /// </summary>
        public IList<string> GetDirectInputPaths()
        {
            return GetRecognitionInputPaths();
        }

        /// <summary>
        /// Lists direct or current inputs still due for recognition, in source-rank order and
        /// without equivalent duplicates. Drawings with no rank sort last; OrderBy is stable, so
        /// ties keep list order.
        /// </summary>
        public IList<string> GetRecognitionInputPaths()
        {
            List<string> result = new List<string>();
            foreach (BatchPlotWizardDrawing drawing in _drawings
                .OrderBy(delegate(BatchPlotWizardDrawing x) { return GetSourceRank(x.Path); }))
            {
                if (!drawing.IsDirectInput && !drawing.IsCurrentInput)
                {
                    continue;
                }
                if (drawing.NeedsRecognition && !ContainsEquivalentPath(result, drawing.Path))
                {
                    result.Add(drawing.Path);
                }
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// Both arguments are required. Current drawings at other paths are demoted: if they are
        /// not direct inputs, their wizard-created frames and results are discarded, and they are
        /// removed entirely when they have no retained candidates.
        /// </summary>
        public void SetCurrentInput(string path, bool isDxf, string currentSpaceName)
        {
            if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
            {
                throw new ArgumentException("Current drawing path is required.", "path");
            }
            if (string.IsNullOrEmpty(currentSpaceName))
            {
                throw new ArgumentException("Current layout is required.", "currentSpaceName");
            }
            string key = BatchPlotPathKey.Normalize(path);
            EnsureSourceOrder(path);

            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _drawings.Count - 1; i >= 0; i--)
            {
                BatchPlotWizardDrawing previous = _drawings[i];
                if (!previous.IsCurrentInput || string.Equals(
                    BatchPlotPathKey.Normalize(previous.Path), key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                previous.IsCurrentInput = false;
                if (!previous.IsDirectInput)
                {
                    ClearDirectRecognitionArtifacts(previous.Path);
                    previous.NeedsRecognition = false;
                    if (!previous.HasRetainedCandidates)
                    {
                        _drawings.RemoveAt(i);
                        RemoveSourceOrderIfUnused(previous.Path);
                    }
                }
            }

            // The current drawing always uses CurrentOrDefault scope with the given space, and an
            // existing entry is recognized again even if it already had results.
            var existing = FindDrawing(path);
            if (existing == null)
            {
                _drawings.Add(new BatchPlotWizardDrawing
                {
                    Path = path,
                    Scope = BatchPlotDrawingScope.CurrentOrDefault,
                    IsDxf = isDxf,
                    IsCurrentInput = true,
                    NeedsRecognition = true,
                    CurrentOrDefaultSpaceName = currentSpaceName
                });
                MarkBatchChanged();
                return;
            }

            existing.IsCurrentInput = true;
            existing.IsDxf = isDxf;
            existing.Scope = BatchPlotDrawingScope.CurrentOrDefault;
            existing.CurrentOrDefaultSpaceName = currentSpaceName;
            ClearDirectRecognitionArtifacts(existing.Path);
            existing.NeedsRecognition = true;
            MarkBatchChanged();
        }

        /// <summary>
        /// Each discovered file is added separately, with DXF judged by extension, so outside a
        /// batch scope every newly added file raises the revision once.
        /// </summary>
        public BatchPlotInputDiscoveryResult AddInputFolder(string folderPath, bool includeSubdirectories)
        {
            BatchPlotInputDiscoveryResult discovery = BatchPlotInputDiscovery.DiscoverFolder(
                folderPath, includeSubdirectories);
            foreach (string path in discovery.Files)
            {
                AddInputFiles(new[] { path }, string.Equals(
                    Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase));
            }
            return discovery;
        }

        public BatchPlotFolderLoadResult AddInputFolderAndRecognize(
            string folderPath,
            bool includeSubdirectories,
            Func<BatchPlotWizardState, IList<FrameRecognitionFileResult>> recognize)
        {
            // Discovery diagnostics are placed before the load diagnostics in a rebuilt result,
            // but only when discovery produced some.
            BatchPlotInputDiscoveryResult discovery = BatchPlotInputDiscovery.DiscoverFolder(
                folderPath, includeSubdirectories);
            BatchPlotInputLoadResult load = AddInputFilesAndRecognize(discovery.Files, recognize);
            if (discovery.Diagnostics.Count == 0) return new BatchPlotFolderLoadResult(discovery, load);
            return new BatchPlotFolderLoadResult(discovery, new BatchPlotInputLoadResult(
                load.AcceptedPaths,
                discovery.Diagnostics.Concat(load.Diagnostics),
                load.RecognitionResults));
        }

        /// <summary>
        /// Results are skipped when their path is not a direct or current input, and only the first
        /// result for a path in one call is used. NeedsRecognition is cleared even for failed
        /// results. The revision rises once if any path was processed, and a trace line records the
        /// counts.
        /// </summary>
        public void ApplyDirectRecognitionResults(IEnumerable<FrameRecognitionFileResult> results)
        {
            List<string> processedDrawingPaths = new List<string>();
            int readerReturned = 0;
            int convertedCount = 0;
            int addedCount = 0;

            foreach (FrameRecognitionFileResult result in results ?? new FrameRecognitionFileResult[0])
            {
                if (result == null || !IsRecognitionInputPath(result.DrawingPath))
                {
                    continue;
                }
                if (ContainsEquivalentPath(processedDrawingPaths, result.DrawingPath))
                {
                    continue;
                }
                processedDrawingPaths.Add(result.DrawingPath);
                if (result.Candidates != null)
                {
                    readerReturned += result.Candidates.Count;
                }

                EnsureSourceOrder(result.DrawingPath);
                // Old wizard-created frames for the path are cleared before the new ones are
                // added, so recognition replaces rather than accumulates.
                ClearDirectCandidatesForPath(result.DrawingPath);
                ReplaceRecognitionResult(result);

                var drawing = FindDrawing(result.DrawingPath);
                if (drawing != null)
                {
                    drawing.NeedsRecognition = false;
                    if (result.Status == FrameRecognitionFileStatus.Succeeded)
                    {
                        foreach (FrameRecognitionCandidate candidate in result.Candidates)
                        {
                            // Only candidates in the spaces selected by the drawing's scope become
                            // frames.
                            if (candidate == null || !IsSelectedSpace(drawing, candidate.SpaceName))
                            {
                                continue;
                            }
                            BatchPlotFrame frame = ToBatchPlotFrame(candidate);
                            convertedCount++;
                            // An identity already present, including one from a caller-supplied
                            // frame, is not added again and is not tracked as wizard-created.
                            if (!ContainsFrameIdentity(frame))
                            {
                                _frames.Add(frame);
                                _directRecognitionFrameKeys.Add(FrameIdentity(frame));
                                addedCount++;
                            }
                        }
                    }
                }
            }

            if (processedDrawingPaths.Count > 0)
            {
                MarkBatchChanged();
            }

            BatchPlotRuntimeTrace.Write(
                "[BATCH-RESULT]",
                "ReaderReturned=" + readerReturned.ToString(CultureInfo.InvariantCulture)
                + "; ConvertedToPrintCandidates=" + convertedCount.ToString(CultureInfo.InvariantCulture)
                + "; AddedToDocumentItem=" + addedCount.ToString(CultureInfo.InvariantCulture)
                + "; DocumentRecognizedCount=" + _frames.Count.ToString(CultureInfo.InvariantCulture)
                + "; UIRecognized=" + _frames.Count.ToString(CultureInfo.InvariantCulture)
                + "; InputFiles=" + processedDrawingPaths.Count.ToString(CultureInfo.InvariantCulture));
        }

        // Attaches explicitly supplied/detected candidates without replacing the list.
        public void AddDetectedCandidates(IEnumerable<BatchPlotFrame> candidates)
        {
            // Every candidate is forced to print and is not deduplicated or tracked as
            // wizard-created, so recognition never removes it. Only the source order is updated;
            // no drawing entry is created.
            bool changed = false;
            foreach (BatchPlotFrame candidate in candidates ?? new BatchPlotFrame[0])
            {
                if (candidate == null)
                {
                    continue;
                }
                candidate.Print = true;
                _frames.Add(candidate);
                EnsureSourceOrder(candidate.DrawingPath);
                changed = true;
            }
            if (changed)
            {
                MarkBatchChanged();
            }
        }

        /// <summary>
        /// Removes every stored result for an equivalent path before appending, keeping at most one
        /// per drawing.
        /// </summary>
        private void ReplaceRecognitionResult(FrameRecognitionFileResult result)
        {
            for (int i = _recognitionResults.Count - 1; i >= 0; i--)
            {
                if (BatchPlotPathKey.AreEquivalent(_recognitionResults[i].DrawingPath, result.DrawingPath))
                {
                    _recognitionResults.RemoveAt(i);
                }
            }
            _recognitionResults.Add(result);
        }

        /// <summary>
        /// Drops the path's wizard-created frames and stored result; user exclusions are kept so
        /// they still apply after recognition runs again.
        /// </summary>
        private void ClearDirectRecognitionArtifacts(string path)
        {
            ClearDirectCandidatesForPath(path);
            for (int i = _recognitionResults.Count - 1; i >= 0; i--)
            {
                if (BatchPlotPathKey.AreEquivalent(_recognitionResults[i].DrawingPath, path))
                {
                    _recognitionResults.RemoveAt(i);
                }
            }
        }

        private bool IsDirectInputPath(string path)
        {
            var drawing = FindDrawing(path);
            return drawing != null && drawing.IsDirectInput;
        }

        /// <summary>
        /// True only for a known drawing that is a direct or current input.
        /// </summary>
        private bool IsRecognitionInputPath(string path)
        {
            var drawing = FindDrawing(path);
            return drawing != null && (drawing.IsDirectInput || drawing.IsCurrentInput);
        }

        /// <summary>
        /// Returns the first drawing whose path is equivalent under BatchPlotPathKey, or null.
        /// </summary>
        private BatchPlotWizardDrawing FindDrawing(string path)
        {
            return _drawings.FirstOrDefault(delegate(BatchPlotWizardDrawing x)
            {
                return BatchPlotPathKey.AreEquivalent(x.Path, path);
            });
        }

        /// <summary>
        /// Indexes into the Drawings order. A null name is stored as empty, which lets
        /// IsSelectedSpace accept any space; recognition is not queued again here.
        /// </summary>
        public void SetCurrentOrDefaultSpace(int drawingIndex, string spaceName)
        {
            if (drawingIndex < 0 || drawingIndex >= _drawings.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(drawingIndex));
            }

            string normalized = spaceName ?? string.Empty;
            if (string.Equals(
                _drawings[drawingIndex].CurrentOrDefaultSpaceName,
                normalized,
                StringComparison.Ordinal))
            {
                return;
            }

            _drawings[drawingIndex].CurrentOrDefaultSpaceName = normalized;
            MarkBatchChanged();
        }

        /// <summary>
        /// Only "Model", compared ignoring case, is model space. With a CurrentOrDefault scope and
        /// an empty space name every space is accepted; with the Layouts scope "Layout1" passes and
        /// "model" does not.
        /// </summary>
        private static bool IsSelectedSpace(BatchPlotWizardDrawing drawing, string spaceName)
        {
            bool isModel = string.Equals(spaceName, "Model", StringComparison.OrdinalIgnoreCase);
            if (drawing.Scope == BatchPlotDrawingScope.CurrentOrDefault)
            {
                      return string.IsNullOrEmpty(drawing.CurrentOrDefaultSpaceName)
                          || string.Equals(
                              spaceName,
                              drawing.CurrentOrDefaultSpaceName,
                              StringComparison.OrdinalIgnoreCase);
            }
            return drawing.Scope == BatchPlotDrawingScope.ModelAndLayouts
                || (drawing.Scope == BatchPlotDrawingScope.Model && isModel)
                || (drawing.Scope == BatchPlotDrawingScope.Layouts && !isModel);
        }

        /// <summary>
        /// Print is set only when the candidate's source has a verified outer border and its
        /// identity is not excluded. CandidateIdentity builds the same key format as FrameIdentity,
        /// so exclusions recorded on frames match candidates.
        /// </summary>
        private BatchPlotFrame ToBatchPlotFrame(FrameRecognitionCandidate candidate)
        {
            return new BatchPlotFrame
            {
                DrawingPath = candidate.DrawingPath,
                SpaceName = candidate.SpaceName,
                EntityHandle = candidate.EntityHandle,
                MinX = candidate.Bounds.MinX,
                MinY = candidate.Bounds.MinY,
                MaxX = candidate.Bounds.MaxX,
                MaxY = candidate.Bounds.MaxY,
                Confidence = candidate.Confidence,
                Print = candidate.SourceSnapshot.HasVerifiedOuterBorder
                    && !_excludedFrameKeys.Contains(CandidateIdentity(candidate)),
                Note = candidate.Reason,
                SourceFileLength = candidate.SourceSnapshot.SourceFileLength,
                SourceLastWriteTimeUtc = candidate.SourceSnapshot.SourceLastWriteTimeUtc
            };
        }

        /// <summary>
        /// The first stored candidate with the same identity decides; a frame with no matching
        /// candidate counts as unverified.
        /// </summary>
        private bool IsVerifiedRecognitionFrame(BatchPlotFrame frame)
        {
            foreach (FrameRecognitionFileResult result in _recognitionResults)
            {
                if (result == null || result.Candidates == null)
                {
                    continue;
                }
                foreach (FrameRecognitionCandidate candidate in result.Candidates)
                {
                    if (candidate != null
                        && string.Equals(
                            FrameIdentity(frame),
                            CandidateIdentity(candidate),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate.SourceSnapshot.HasVerifiedOuterBorder;
                    }
                }
            }
            return false;
        }

        private void RememberExplicitFrameExclusions(string path)
        {
            foreach (BatchPlotFrame frame in _frames)
            {
                string identity = FrameIdentity(frame);
                if (!frame.Print
                    && BatchPlotPathKey.AreEquivalent(frame.DrawingPath, path)
                    && _directRecognitionFrameKeys.Any(delegate(string key)
                    {
                        return string.Equals(key, identity, StringComparison.OrdinalIgnoreCase);
                    }))
                {
                    _excludedFrameKeys.Add(identity);
                }
            }
        }

        /// <summary>
        /// The normalized path, space and handle joined by the U+001F separator, with null parts
        /// treated as empty.
        /// </summary>
        private static string CandidateIdentity(FrameRecognitionCandidate candidate)
        {
            return BatchPlotPathKey.Normalize(candidate.DrawingPath)
                + "\u001f" + (candidate.SpaceName ?? string.Empty)
                + "\u001f" + (candidate.EntityHandle ?? string.Empty);
        }

        /// <summary>
        /// Compares identities ignoring case against every frame, including frames from the caller.
        /// </summary>
        private bool ContainsFrameIdentity(BatchPlotFrame frame)
        {
            string identity = FrameIdentity(frame);
            return _frames.Any(
                delegate(BatchPlotFrame x)
                {
                    return string.Equals(
                        FrameIdentity(x), identity, StringComparison.OrdinalIgnoreCase);
                });
        }

        // Direct recognition candidates are owned by the Wizard. Clearing only those added
        // by explicit recognition preserves any detector candidates supplied by the caller
        // or restored by a session; replacing the whole collection during a target change
        // would overwrite that external data.
        private void ClearDirectCandidatesForPath(string path)
        {
            // Removes frames at this path whose identity is tracked as wizard-created, then drops
            // every tracked key for the path by prefix, including keys whose frames were already
            // gone.
            for (int i = _frames.Count - 1; i >= 0; i--)
            {
                string identity = FrameIdentity(_frames[i]);
                if (BatchPlotPathKey.AreEquivalent(_frames[i].DrawingPath, path)
                    && _directRecognitionFrameKeys.Any(delegate(string key)
                    {
                        return string.Equals(
                            key, identity, StringComparison.OrdinalIgnoreCase);
                    }))
                {
                    _frames.RemoveAt(i);
                }
            }
            _directRecognitionFrameKeys.RemoveAll(delegate(string key)
            {
                return IsFrameKeyForPath(key, path);
            });
        }

        /// <summary>
        /// A null frame gives an empty identity, which matches no path prefix.
        /// </summary>
        private static string FrameIdentity(BatchPlotFrame frame)
        {
            if (frame == null)
            {
                return string.Empty;
            }

            return BatchPlotPathKey.Normalize(frame.DrawingPath)
                + "\u001f" + (frame.SpaceName ?? string.Empty)
                + "\u001f" + (frame.EntityHandle ?? string.Empty);
        }

        /// <summary>
        /// The separator ends the prefix, so keys for C:\x\A.dwgx do not match the path C:\x\A.dwg.
        /// Empty identities never match.
        /// </summary>
        private static bool IsFrameKeyForPath(string identity, string path)
        {
            string prefix = BatchPlotPathKey.Normalize(path) + "\u001f";
            return !string.IsNullOrEmpty(identity)
                && identity.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null list contains nothing.
        /// </summary>
        private static bool ContainsEquivalentPath(IEnumerable<string> paths, string path)
        {
            return (paths ?? new string[0]).Any(
                delegate(string x) { return BatchPlotPathKey.AreEquivalent(x, path); });
        }

        /// <summary>
        /// Validates the index and the enum. On a change the revision rises first; input drawings
        /// then lose their wizard-created frames and are queued again, while retained-only drawings
        /// just record the scope.
        /// </summary>
        public void SetDrawingScope(int drawingIndex, BatchPlotDrawingScope scope)
        {
            if (drawingIndex < 0 || drawingIndex >= _drawings.Count)
            {
                throw new ArgumentOutOfRangeException("drawingIndex");
            }
            if (!Enum.IsDefined(typeof(BatchPlotDrawingScope), scope))
            {
                throw new ArgumentOutOfRangeException("scope");
            }

            BatchPlotWizardDrawing existing = _drawings[drawingIndex];
            if (existing.Scope == scope)
            {
                return;
            }

            existing.Scope = scope;
            MarkBatchChanged();
            if (!existing.IsDirectInput && !existing.IsCurrentInput)
            {
                return;
            }
            ClearDirectRecognitionArtifacts(existing.Path);
            existing.NeedsRecognition = true;
        }

        public bool RemoveDrawing(string path)
        {
            return RemoveDrawings(new [] { path }) > 0;
        }

        /// <summary>
        /// Only the direct-input flag is removed. A drawing that is still the current input keeps
        /// its frames and queue state, and an entry is deleted only when it is neither retained nor
        /// current. The count is of demoted entries.
        /// </summary>
        public int RemoveDrawings(IEnumerable<string> paths)
        {
            List<string> requested = new List<string>();
            foreach (string path in paths ?? new string[0])
            {
                if (string.IsNullOrEmpty(path) || path.Trim().Length == 0) continue;
                if (!ContainsEquivalentPath(requested, path)) requested.Add(path);
            }
            int removed = 0;
            for (int index = _drawings.Count - 1; index >= 0; index--)
            {
                BatchPlotWizardDrawing drawing = _drawings[index];
                if (!drawing.IsDirectInput || !ContainsEquivalentPath(requested, drawing.Path)) continue;
                if (!drawing.IsCurrentInput) ClearDirectRecognitionArtifacts(drawing.Path);
                drawing.IsDirectInput = false;
                if (!drawing.IsCurrentInput)
                {
                    drawing.NeedsRecognition = false;
                }
                removed++;
                if (!drawing.HasRetainedCandidates && !drawing.IsCurrentInput)
                {
                    _drawings.RemoveAt(index);
                }
                RemoveSourceOrderIfUnused(drawing.Path);
            }
            if (removed > 0) MarkBatchChanged();
            return removed;
        }

        /// <summary>
        /// Unlike RemoveDrawings, this deletes matching entries whatever their flags, together with
        /// every frame at that path (caller and retained frames included), its exclusions, manual
        /// ranks and results.
        /// </summary>
        public int RemoveListedDrawings(IEnumerable<string> paths)
        {
            List<string> requested = new List<string>();
            foreach (string path in paths ?? new string[0])
            {
                if (string.IsNullOrEmpty(path) || path.Trim().Length == 0) continue;
                if (!ContainsEquivalentPath(requested, path)) requested.Add(path);
            }
            int removed = 0;
            for (int index = _drawings.Count - 1; index >= 0; index--)
            {
                BatchPlotWizardDrawing drawing = _drawings[index];
                if (!ContainsEquivalentPath(requested, drawing.Path)) continue;
                RemoveAllSessionArtifacts(drawing.Path);
                _drawings.RemoveAt(index);
                RemoveSourceOrderIfUnused(drawing.Path);
                removed++;
            }
            if (removed > 0) MarkBatchChanged();
            return removed;
        }

        public int ClearListedDrawings()
        {
            // The paths are copied to an array first because RemoveListedDrawings removes entries
            // from _drawings. Document items are not touched.
            return RemoveListedDrawings(_drawings.Select(delegate(BatchPlotWizardDrawing x) { return x.Path; }).ToArray());
        }

        /// <summary>
        /// Manual ranks are removed by frame reference, since the dictionary is keyed by frame
        /// rather than by identity.
        /// </summary>
        private void RemoveAllSessionArtifacts(string path)
        {
            for (int i = _frames.Count - 1; i >= 0; i--)
            {
                if (!BatchPlotPathKey.AreEquivalent(_frames[i].DrawingPath, path)) continue;
                _manualRanks.Remove(_frames[i]);
                _frames.RemoveAt(i);
            }
            _directRecognitionFrameKeys.RemoveAll(delegate(string key) { return IsFrameKeyForPath(key, path); });
            _excludedFrameKeys.RemoveWhere(delegate(string key) { return IsFrameKeyForPath(key, path); });
            for (int i = _recognitionResults.Count - 1; i >= 0; i--)
            {
                if (BatchPlotPathKey.AreEquivalent(_recognitionResults[i].DrawingPath, path))
                    _recognitionResults.RemoveAt(i);
            }
        }

        /// <summary>
        /// Checks in order: session finished or cancelled, unresolved output selection, option
        /// errors for the destination kind, then the full preview plan against files already in the
        /// output directory. The message holds the first failure.
        /// </summary>
        public bool CanExecute(out string message)
        {
            message = string.Empty;
            if (IsCancelled || IsCurrentRevisionExecuted)
            {
                message = "批量打印会话已结束。";
                return false;
            }
            PlotConfigurationResolution resolution = _outputSelection.ResolveSelection();
            if (!resolution.IsSuccess)
            {
                message = "当前打印设备、纸张或CTB未配置，不能开始打印：" + resolution.Message;
                return false;
            }

            BatchPlotDestinationKind destinationKind = resolution.IsSuccess
                ? resolution.Configuration.DestinationKind
                : BatchPlotDestinationKind.Printer;
            IList<string> optionErrors = Options.Validate(destinationKind);
            if (optionErrors.Count > 0)
            {
                message = string.Join(" | ", optionErrors.ToArray());
                return false;
            }

            // Preview validation also exercises the output plan and file name checks.
            BatchPlotPreviewPlan plan = BuildPreviewPlan(CaptureExistingOutputPaths());
            if (!plan.IsValid)
            {
                message = string.Join(" | ", plan.Errors.ToArray());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects every error instead of stopping at the first. An unresolved selection is
        /// validated as a Printer destination and also adds its own message.
        /// </summary>
        public BatchPlotPreviewPlan BuildPreviewPlan(IEnumerable<string> existingOutputPaths)
        {
            PlotConfigurationResolution configurationResolution = _outputSelection.ResolveSelection();
            BatchPlotDestinationKind destinationKind = configurationResolution.IsSuccess
                ? configurationResolution.Configuration.DestinationKind
                : BatchPlotDestinationKind.Printer;

            List<string> errors = new List<string>(Options.Validate(destinationKind));
            if (!configurationResolution.IsSuccess)
            {
                errors.Add(configurationResolution.Message);
            }
            IList<BatchPlotFrame> orderedFrames = GetOrderedExecutionFrames();
            if (orderedFrames.Count == 0 && ApprovedDocumentItems.Count == 0)
            {
                errors.Add("没有可执行的打印项；已验证图框和成功探测的 Office 文档会自动纳入，无法确定的项目已跳过。");
            }

            PdfOutputPlanResult pdfPlan = null;
            // A PDF plan is built only when there are no errors so far, frames exist and the
            // destination is file output, so a documents-only batch gets no plan.
            if (errors.Count == 0 && orderedFrames.Count > 0
                && destinationKind == BatchPlotDestinationKind.FileOutput)
            {
                try
                {
                    pdfPlan = BuildPdfOutputPlan(existingOutputPaths);
                }
                catch (Exception exception)
                {
                    // File-system errors while building the plan become errors; anything else
                    // propagates.
                    if (!IsRecoverableFileSystemException(exception))
                    {
                        throw;
                    }
                    errors.Add("无法读取输出目录以生成PDF计划: " + exception.Message);
                }
                if (pdfPlan != null && !pdfPlan.IsSuccess)
                {
                    errors.AddRange(pdfPlan.Errors.Select(delegate(PdfOutputPlanError x) { return x.Message; }));
                }
            }

            // The frame list and options are copied, so later edits to the session do not change
            // this plan; the frame objects are still shared.
            return new BatchPlotPreviewPlan(
                new List<BatchPlotFrame>(orderedFrames).AsReadOnly(),
                pdfPlan,
                errors.AsReadOnly(),
                pdfPlan != null && pdfPlan.RequiresMultiSheet,
                Options.Clone());
        }

        /// <summary>
        /// In Manual mode, missing ranks are filled first. The sorter arranges frames, then a
        /// stable OrderBy on source rank groups them by drawing: sorter output B1, A1, B2 with
        /// source order A, B gives A1, B1, B2.
        /// </summary>
        public IList<BatchPlotFrame> GetOrderedFrames()
        {
            if (SortMode == BatchPlotSortMode.Manual
                && _frames.Any(delegate(BatchPlotFrame x) { return !_manualRanks.ContainsKey(x); }))
            {
                EnsureManualRanks();
            }

            List<BatchPlotSortItem> items = new List<BatchPlotSortItem>(_frames.Count);
            for (int i = 0; i < _frames.Count; i++)
            {
                int rank;
                items.Add(new BatchPlotSortItem(
                    _frames[i],
                    i,
                    _manualRanks.TryGetValue(_frames[i], out rank) ? (int?)rank : null));
            }

            // Manual order is always applied ascending by its explicit positions.
            IList<BatchPlotSortItem> sorted = BatchPlotSorter.Sort(items, new BatchPlotSortingOptions
            {
                Mode = SortMode,
                Ascending = SortMode == BatchPlotSortMode.Manual || SortAscending,
                CoordinateAxis = CoordinateAxis,
                RowTolerance = Options.RowTolerance,
                ColumnTolerance = Options.ColumnTolerance
            });
            return sorted.Select(delegate(BatchPlotSortItem x) { return x.Frame; })
                .OrderBy(delegate(BatchPlotFrame x) { return GetSourceRank(x.DrawingPath); }).ToList();
        }

        /// <summary>
        /// Same order as GetOrderedFrames, keeping only frames whose Print is set.
        /// </summary>
        public IList<BatchPlotFrame> GetOrderedApprovedFrames()
        {
            return GetOrderedFrames().Where(delegate(BatchPlotFrame x) { return x.Print; }).ToList();
        }

        /// <summary>
        /// Each approved frame is repeated Copies times in a row: F1, F2 with two copies give F1,
        /// F1, F2, F2. Copies below 1 give an empty list.
        /// </summary>
        public IList<BatchPlotFrame> GetOrderedExecutionFrames()
        {
            IList<BatchPlotFrame> approved = GetOrderedApprovedFrames();
            int copies = Options.Copies < 1 ? 0 : Options.Copies;
            List<BatchPlotFrame> execution = new List<BatchPlotFrame>(approved.Count * copies);
            for (int i = 0; i < approved.Count; i++)
            {
                for (int copy = 0; copy < copies; copy++)
                {
                    execution.Add(approved[i]);
                }
            }
            return execution.AsReadOnly();
        }

        /// <summary>
        /// Requires valid bounds, a drawing path and a space name, and switches the plot area to
        /// the partial window. The revision always rises, even for an identical snapshot.
        /// </summary>
        public void SetPartialWindow(BatchPlotWindowSnapshot snapshot)
        {
            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }
            if (!snapshot.IsValid
                || string.IsNullOrEmpty(snapshot.DrawingPath)
                || string.IsNullOrEmpty(snapshot.SpaceName))
            {
                throw new ArgumentException(
                    "Partial window must have valid WCS bounds, DWG and layout identity.",
                    nameof(snapshot));
            }
            Options.PartialWindow = snapshot;
            Options.PlotAreaMode = BatchPlotPlotAreaMode.PartialWindow;
            MarkBatchChanged();
        }

        /// <summary>
        /// Returns the plot area to the entire drawing only if it was on the partial window.
        /// </summary>
        public void ClearPartialWindow()
        {
            bool changed = Options.PartialWindow != null
                || Options.PlotAreaMode == BatchPlotPlotAreaMode.PartialWindow;
            Options.PartialWindow = null;
            if (Options.PlotAreaMode == BatchPlotPlotAreaMode.PartialWindow)
            {
                Options.PlotAreaMode = BatchPlotPlotAreaMode.EntireDrawing;
            }
            if (changed) MarkBatchChanged();
        }

        /// <summary>
        /// Unified mode gives a single batch of all paths due for recognition, or none when the
        /// list is empty; otherwise each path is its own batch.
        /// </summary>
        public IList<IList<string>> GetRecognitionBatches()
        {
            IList<string> paths = GetRecognitionInputPaths();
            List<IList<string>> batches = new List<IList<string>>();
            if (Options.MultiDocumentMode == BatchPlotMultiDocumentMode.UnifiedBatchRecognition)
            {
                if (paths.Count > 0)
                {
                    batches.Add(new List<string>(paths).AsReadOnly());
                }
                return batches.AsReadOnly();
            }

            foreach (string path in paths)
            {
                batches.Add(new List<string> { path }.AsReadOnly());
            }
            return batches.AsReadOnly();
        }

        /// <summary>
        /// Only offsets of -1 or 1 are allowed. Switching to Manual happens before the range check,
        /// so a refused move still leaves manual mode on. The frame swaps with its neighbour in the
        /// visible order, and the whole order is written back as ranks.
        /// </summary>
        public bool MoveFrame(BatchPlotFrame frame, int offset)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }
            if (offset != -1 && offset != 1)
            {
                throw new ArgumentOutOfRangeException(nameof(offset));
            }
            if (!_frames.Contains(frame))
            {
                return false;
            }

            // Explicit user order switches to manual mode, but never moves a frame
            // across two drawings.
            SortMode = BatchPlotSortMode.Manual;
            List<BatchPlotFrame> visibleOrder = GetOrderedFrames().ToList();
            int index = visibleOrder.IndexOf(frame);
            int newIndex = index + offset;
            // Refused at either end of the list.
            if (index < 0 || newIndex < 0 || newIndex >= visibleOrder.Count)
            {
                return false;
            }
            // Refused when the neighbour belongs to a different drawing.
            if (!BatchPlotPathKey.AreEquivalent(visibleOrder[index].DrawingPath, visibleOrder[newIndex].DrawingPath))
            {
                return false;
            }

            BatchPlotFrame moved = visibleOrder[index];
            visibleOrder[index] = visibleOrder[newIndex];
            visibleOrder[newIndex] = moved;
            SetManualRanksForVisibleOrder(visibleOrder);
            return true;
        }

        /// <summary>
        /// Uses output settings created from the current selection.
        /// </summary>
        public PdfOutputPlanResult BuildPdfOutputPlan(IEnumerable<string> existingOutputPaths)
        {
            return BuildPdfOutputPlan(existingOutputPaths, _outputSelection.CreateSettings());
        }

        /// <summary>
        /// Inputs are numbered from 1 in execution order, so repeated copies get distinct
        /// sequences. PdfMode is cast to the plan mode by numeric value. Multi-page output is
        /// allowed only for PDF file output, and a null list of existing paths becomes empty.
        /// </summary>
        public PdfOutputPlanResult BuildPdfOutputPlan(
            IEnumerable<string> existingOutputPaths, BatchPlotOutputSettings outputSettings)
        {
            if (outputSettings == null)
            {
                throw new ArgumentNullException(nameof(outputSettings));
            }

            IList<BatchPlotFrame> orderedFrames = GetOrderedExecutionFrames();
            List<PdfOutputPlanInput> inputs = new List<PdfOutputPlanInput>(orderedFrames.Count);
            for (int i = 0; i < orderedFrames.Count; i++)
            {
                BatchPlotFrame frame = orderedFrames[i];
                inputs.Add(new PdfOutputPlanInput
                {
                    Sequence = i + 1,
                    DrawingPath = frame.DrawingPath,
                    Layout = frame.SpaceName,
                    Handle = frame.EntityHandle,
                    SuggestedFileName = BatchPlotFileNames.CreatePdfFileName(frame, i + 1)
                });
            }

            return PdfOutputPlanBuilder.Build(inputs, new PdfOutputPlanOptions
            {
                Mode = (PdfOutputPlanMode)PdfMode,
                OutputDirectory = OutputDirectory,
                FileNamePrefix = FileNamePrefix,
                CombinedSuggestedFileName = "批量打印.pdf",
                ExistingOutputPaths = existingOutputPaths ?? new string[0],
                OutputExtension = outputSettings.OutputExtension,
                SupportsMultiPageFile = outputSettings.DestinationKind == BatchPlotDestinationKind.FileOutput
                    && outputSettings.OutputKind == BatchPlotOutputKind.PdfFile
            });
        }

        public IList<string> CaptureExistingOutputPaths()
        {
            return CaptureExistingOutputPaths(_outputSelection.CreateSettings());
        }

        /// <summary>
        /// Returns no paths when the output directory is blank or missing. The extension comes from
        /// the settings if it normalizes, otherwise ".pdf", and only the top level of the folder is
        /// searched.
        /// </summary>
        public IList<string> CaptureExistingOutputPaths(BatchPlotOutputSettings outputSettings)
        {
            if (string.IsNullOrEmpty(OutputDirectory) || OutputDirectory.Trim().Length == 0
                || !Directory.Exists(OutputDirectory))
            {
                return new string[0];
            }
            string extension;
            if (outputSettings == null
                || !PlotFileExtension.TryNormalize(outputSettings.OutputExtension, out extension))
            {
                extension = ".pdf";
            }
            return Directory.GetFiles(OutputDirectory, "*" + extension, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Requires a response carrying a Result. The current revision is stored, so any later
        /// change makes IsCurrentRevisionExecuted false.
        /// </summary>
        public void CompleteExecution(BatchPlotWizardExecutionResponse response)
        {
            if (response == null || response.Result == null)
            {
                throw new ArgumentNullException(nameof(response));
            }
            ExecutionResponse = response;
            HasExecuted = true;
            _executedRevision = _revision;
        }

        public void Cancel()
        {
            // A completed session ignores a duplicate Cancel signal.
            // An unexecuted session can still be cancelled cleanly.
            if (!IsCurrentRevisionExecuted)
            {
                IsCancelled = true;
            }
        }

        /// <summary>
        /// Normalized source paths in their current rank order.
        /// </summary>
        public IList<string> GetOrderedSourceIds()
        {
            return _sourceOrder.AsReadOnly();
        }

        /// <summary>
        /// Sorts by file name alone, with full paths breaking ties, and returns false without a
        /// revision change when the order is already the same.
        /// </summary>
        public bool SortSourceOrderByFileName()
        {
            List<string> ordered = new List<string>(_sourceOrder);
            // Use the platform's logical filename comparison so numeric
            // segments sort naturally, for example A2 before A10. The inner
            // StrCmpLogicalW is already a case-insensitive logical comparison.
            // Fall back to an ordinal comparison only when the API is missing.
            ordered.Sort(CompareSourceFileNames);
            if (ordered.SequenceEqual(_sourceOrder, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            _sourceOrder.Clear();
            _sourceOrder.AddRange(ordered);
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Ids are normalized and deduplicated in the order given, and an unknown id throws before
        /// anything changes. The index counts positions in the remaining list: moving D and B to 1
        /// in A, B, C, D gives A, D, B, C.
        /// </summary>
        public bool MoveSources(IEnumerable<string> sourceIds, int insertionIndex)
        {
            List<string> selected = new List<string>();
            foreach (string id in sourceIds ?? new string[0])
            {
                string normalized = BatchPlotPathKey.Normalize(id);
                if (normalized.Length == 0
                    || selected.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!_sourceOrder.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Unknown batch source: " + id, "sourceIds");
                }
                selected.Add(normalized);
            }
            if (selected.Count == 0)
            {
                return false;
            }

            List<string> remaining = _sourceOrder
                .Where(delegate(string x)
                {
                    return !selected.Contains(x, StringComparer.OrdinalIgnoreCase);
                })
                .ToList();
            if (insertionIndex < 0 || insertionIndex > remaining.Count)
            {
                throw new ArgumentOutOfRangeException("insertionIndex");
            }

            List<string> ordered = new List<string>(remaining);
            ordered.InsertRange(insertionIndex, selected);
            if (ordered.SequenceEqual(_sourceOrder, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            _sourceOrder.Clear();
            _sourceOrder.AddRange(ordered);
            MarkBatchChanged();
            return true;
        }

        /// <summary>
        /// Empty keys are ignored; new sources are appended at the end, so they rank last.
        /// </summary>
        private void EnsureSourceOrder(string path)
        {
            string key = BatchPlotPathKey.Normalize(path);
            if (key.Length > 0 && !_sourceOrder.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                _sourceOrder.Add(key);
            }
        }

        /// <summary>
        /// The rank is kept while any drawing or document still uses an equivalent path.
        /// </summary>
        private void RemoveSourceOrderIfUnused(string path)
        {
            bool stillUsed =
                _drawings.Any(delegate(BatchPlotWizardDrawing drawing)
                {
                    return BatchPlotPathKey.AreEquivalent(drawing.Path, path);
                })
                || _documentItems.Any(delegate(BatchPrintItem item)
                {
                    return BatchPlotPathKey.AreEquivalent(item.Source.FullPath, path);
                });
            if (stillUsed)
            {
                return;
            }

            string key = BatchPlotPathKey.Normalize(path);
            _sourceOrder.RemoveAll(delegate(string item)
            {
                return string.Equals(item, key, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Linear search by normalized path; unknown paths get int.MaxValue so they sort after
        /// every ranked source.
        /// </summary>
        private int GetSourceRank(string path)
        {
            string normalized = BatchPlotPathKey.Normalize(path);
            for (int i = 0; i < _sourceOrder.Count; i++)
            {
                if (string.Equals(_sourceOrder[i], normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Equal natural names fall back to the full path ignoring case, so sources with the same
        /// file name in different folders still sort in a fixed order.
        /// </summary>
        private static int CompareSourceFileNames(string left, string right)
        {
            string leftName = Path.GetFileName(left ?? string.Empty);
            string rightName = Path.GetFileName(right ?? string.Empty);
            int result = NaturalFileNameCompare(leftName, rightName);
            return result == 0
                ? StringComparer.OrdinalIgnoreCase.Compare(left ?? string.Empty, right ?? string.Empty)
                : result;
        }

        private static int NaturalFileNameCompare(string left, string right)
        {
            try
            {
                return StrCmpLogicalW(left ?? string.Empty, right ?? string.Empty);
            }
            catch (DllNotFoundException)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(left ?? string.Empty, right ?? string.Empty);
            }
            catch (EntryPointNotFoundException)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(left ?? string.Empty, right ?? string.Empty);
            }
        }

        /// <summary>
        /// Orders by source rank, then by sequence within one source.
        /// </summary>
        private List<BatchPrintItem> OrderDocuments(IEnumerable<BatchPrintItem> items)
        {
            return (items ?? new BatchPrintItem[0]).OrderBy(
                delegate(BatchPrintItem item)
                {
                    return GetSourceRank(item.Source.FullPath);
                })
                .ThenBy(delegate(BatchPrintItem item) { return item.Sequence; })
                .ToList();
        }

        /// <summary>
        /// Inside a batch scope the change is only recorded; otherwise it is applied at once.
        /// </summary>
        private void MarkBatchChanged()
        {
            if (_batchUpdateDepth > 0)
            {
                _batchChangePending = true;
                return;
            }
            ApplyBatchChanged();
        }

        private void ApplyBatchChanged()
        {
            // On wrap the executed revision is set to -1, so an old execution cannot match the
            // restarted counter at 0.
            if (_revision == long.MaxValue)
            {
                _revision = 0L;
                _executedRevision = -1L;
            }
            else
            {
                _revision++;
            }
            // Any applied change reopens a cancelled session.
            IsCancelled = false;
        }

        /// <summary>
        /// Throws when no scope is open; only closing the outermost scope applies a pending change.
        /// </summary>
        private void EndBatchUpdate()
        {
            if (_batchUpdateDepth <= 0)
            {
                throw new InvalidOperationException("No batch update is active.");
            }
            _batchUpdateDepth--;
            if (_batchUpdateDepth == 0 && _batchChangePending)
            {
                _batchChangePending = false;
                ApplyBatchChanged();
            }
        }

        /// <summary>
        /// Counts as non-default: any exclusion or manual rank, any drawing scope other than
        /// CurrentOrDefault, any frame whose Print differs from its verification, or any unapproved
        /// document, pending ones included.
        /// </summary>
        private bool HasNonDefaultPlanState()
        {
            return _excludedFrameKeys.Count > 0
                || _manualRanks.Count > 0
                || _drawings.Any(
                    delegate(BatchPlotWizardDrawing x) { return x.Scope != BatchPlotDrawingScope.CurrentOrDefault; })
                || _frames.Any(
                    delegate(BatchPlotFrame x) { return x.Print != IsVerifiedRecognitionFrame(x); })
                || _documentItems.Any(
                    delegate(BatchPrintItem x) { return !x.IsApproved; });
        }

        /// <summary>
        /// Compares each listed option field. Doubles use Equals, so two NaN values count as equal.
        /// </summary>
        private static bool OptionsEqual(BatchPlotSessionOptions left, BatchPlotSessionOptions right)
        {
            return left.DefaultDrawingScope == right.DefaultDrawingScope
                && left.PlotAreaMode == right.PlotAreaMode
                && left.RecognitionMode == right.RecognitionMode
                && left.FrameSources == right.FrameSources
                && left.SortMode == right.SortMode
                && left.SortAscending == right.SortAscending
                && left.CoordinateAxis == right.CoordinateAxis
                && left.RowTolerance.Equals(right.RowTolerance)
                && left.ColumnTolerance.Equals(right.ColumnTolerance)
                && left.PdfMode == right.PdfMode
                && string.Equals(left.OutputDirectory, right.OutputDirectory, StringComparison.Ordinal)
                && string.Equals(left.FileNamePrefix, right.FileNamePrefix, StringComparison.Ordinal)
                && left.ScaleMode == right.ScaleMode
                && left.PaperUnit == right.PaperUnit
                && left.ScaleNumerator.Equals(right.ScaleNumerator)
                && left.ScaleDenominator.Equals(right.ScaleDenominator)
                && left.CenterPlot == right.CenterPlot
                && left.OffsetX.Equals(right.OffsetX)
                && left.OffsetY.Equals(right.OffsetY)
                && left.Copies == right.Copies
                && left.IncludeSubdirectories == right.IncludeSubdirectories
                && left.MultiDocumentMode == right.MultiDocumentMode
                && left.OffsetBase == right.OffsetBase
                && left.PrintByFile == right.PrintByFile
                && left.ShowPrintExtents == right.ShowPrintExtents
                && left.PrintToFile == right.PrintToFile
                && left.MergePdf == right.MergePdf
                && left.MarkRecognizedFrames == right.MarkRecognizedFrames
                && WindowEqual(left.PartialWindow, right.PartialWindow);
        }

        /// <summary>
        /// Two references to the same window, including two nulls, are equal; otherwise every
        /// bound, the capture time, identity strings ignoring case, the transform and the corner
        /// sequence must match.
        /// </summary>
        private static bool WindowEqual(BatchPlotWindowSnapshot left, BatchPlotWindowSnapshot right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            if (left == null || right == null)
            {
                return false;
            }
            return left.MinX.Equals(right.MinX)
                && left.MinY.Equals(right.MinY)
                && left.MaxX.Equals(right.MaxX)
                && left.MaxY.Equals(right.MaxY)
                && left.CapturedUtc == right.CapturedUtc
                && string.Equals(left.DrawingPath, right.DrawingPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(left.SpaceName, right.SpaceName, StringComparison.OrdinalIgnoreCase)
                && left.UcsToWcs.SequenceEqual(right.UcsToWcs)
                && left.OrientedWcsCorners.SequenceEqual(right.OrientedWcsCorners);
        }

        /// <summary>
        /// Frames that already have ranks stay in rank order and unranked frames are appended in
        /// list order, then everything is renumbered from 0. With no ranks at all, the order is
        /// taken from the current mode, or from FileOrder when already Manual, because sorting in
        /// Manual mode would call back into this method.
        /// </summary>
        private void EnsureManualRanks()
        {
            List<BatchPlotFrame> existing = _frames
                .Where(delegate(BatchPlotFrame frame) { return _manualRanks.ContainsKey(frame); })
                .OrderBy(delegate(BatchPlotFrame frame) { return _manualRanks[frame]; })
                .ToList();
            if (existing.Count == 0)
            {
                BatchPlotSortMode original = Options.SortMode;
                // Assigned through Options rather than the SortMode property, so the temporary
                // switch raises no revision.
                Options.SortMode = original == BatchPlotSortMode.Manual
                    ? BatchPlotSortMode.FileOrder
                    : original;
                existing.AddRange(GetOrderedFrames());
                Options.SortMode = original;
            }
            foreach (BatchPlotFrame frame in _frames)
            {
                if (!existing.Contains(frame))
                {
                    existing.Add(frame);
                }
            }
            SetManualRanksForVisibleOrder(existing);
        }

        /// <summary>
        /// Replaces all ranks, giving each frame its position in the list passed in.
        /// </summary>
        private void SetManualRanksForVisibleOrder(IList<BatchPlotFrame> visibleOrder)
        {
            _manualRanks.Clear();
            for (int i = 0; i < visibleOrder.Count; i++)
            {
                _manualRanks[visibleOrder[i]] = i;
            }
        }

        /// <summary>
        /// The exception types BuildPreviewPlan turns into plan errors instead of letting them
        /// propagate.
        /// </summary>
        private static bool IsRecoverableFileSystemException(Exception exception)
        {
            return exception is IOException
                || exception is UnauthorizedAccessException
                || exception is ArgumentException
                || exception is NotSupportedException
                || exception is System.Security.SecurityException;
        }

        /// <summary>
        /// One-shot scope: the first Dispose ends the batch update and later calls do nothing,
        /// because the owner reference is cleared.
        /// </summary>
        private sealed class BatchUpdateScope : IDisposable
        {
            private BatchPlotWizardState _owner;

            internal BatchUpdateScope(BatchPlotWizardState owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                BatchPlotWizardState owner = _owner;
                if (owner == null)
                {
                    return;
                }
                _owner = null;
                owner.EndBatchUpdate();
            }
        }
    }
}
