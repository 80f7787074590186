/*
 * Windows Forms view over a BatchPlotWizardState that holds all wizard data. Every user change
 * goes through OnChange into the state, and ShowState then refills every control from the state,
 * so the controls are never the source of truth. Frame recognition, window picking, Office probing
 * and execution are injected delegates. The _updating flag stops the refill from feeding its own
 * control events back into the state. Exceptions that IsRecoverable accepts become status text,
 * and all others propagate. Closing before the current revision has executed cancels the state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// The batch-plot wizard: drawings and their recognised frames (基本打印设置), Office documents (多文档打印),
    /// the order, the output, a preview of the plan and the execution, all through <see cref="BatchPlotWizardState"/>.
    /// </summary>
    public sealed class BatchPlotWizardDialog : Form
    {
        /// <summary>
        /// Each array's order must match its enum's values, because SelectedIndex is cast to the
        /// enum and back. ScopeNames is also indexed by a drawing's scope in DrawingItem.
        /// </summary>
        private static readonly string[] ScopeNames = { "当前/默认空间", "模型", "布局", "模型和布局" };
        private static readonly string[] RecognitionModeNames = { "标准", "快速", "深度", "手动选区" };
        private static readonly string[] SortModeNames = { "文件顺序", "坐标顺序", "手动顺序" };
        private static readonly string[] AxisNames = { "按行", "按列" };
        private static readonly string[] PdfModeNames = { "每框单独", "每图纸一个", "全部合并" };

        private readonly BatchPlotWizardState _state;
        /// <summary>
        /// Takes the whole state and returns per-file recognition results, which RecognizePending
        /// applies back to the state.
        /// </summary>
        private readonly Func<BatchPlotWizardState, IList<FrameRecognitionFileResult>> _recognize;
        /// <summary>
        /// May return null; PickWindow then changes nothing.
        /// </summary>
        private readonly Func<BatchPlotWindowSnapshot> _pickWindow;
        private readonly Func<BatchPrintSourceSnapshot, DocumentPdfProbeResult> _probeOffice;
        /// <summary>
        /// Runs the batch. The Action argument receives (done, total, text) progress reports, which
        /// are shown in _status.
        /// </summary>
        private readonly Func<BatchPlotWizardState, Action<int, int, string>, BatchPlotWizardExecutionResponse> _execute;

        private readonly ListBox _drawings = new ListBox { Name = "drawings", Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly CheckedListBox _frames = new CheckedListBox { Name = "frames", Dock = DockStyle.Fill, HorizontalScrollbar = true };
        private readonly CheckedListBox _documents = new CheckedListBox { Name = "documents", Dock = DockStyle.Fill };
        private readonly ComboBox _scope = Choice("scope", ScopeNames);
        private readonly ComboBox _recognitionMode = Choice("recognitionMode", RecognitionModeNames);
        private readonly CheckBox _includeSubdirectories = new CheckBox { Name = "includeSubdirectories", Text = "包含子文件夹", AutoSize = true };
        private readonly ComboBox _sortMode = Choice("sortMode", SortModeNames);
        private readonly CheckBox _ascending = new CheckBox { Name = "ascending", Text = "升序", AutoSize = true };
        private readonly ComboBox _axis = Choice("axis", AxisNames);
        /// <summary>
        /// The device, media and style-sheet lists start empty and are filled by ShowState from
        /// OutputSelection.
        /// </summary>
        private readonly ComboBox _device = Choice("device", new string[0]);
        private readonly ComboBox _media = Choice("media", new string[0]);
        private readonly ComboBox _styleSheet = Choice("styleSheet", new string[0]);
        private readonly ComboBox _pdfMode = Choice("pdfMode", PdfModeNames);
        private readonly TextBox _inputPath = new TextBox { Name = "inputPath", Width = 260 };
        private readonly TextBox _outputDirectory = new TextBox { Name = "outputDirectory", Width = 360 };
        private readonly TextBox _fileNamePrefix = new TextBox { Name = "fileNamePrefix", Width = 120 };
        private readonly Label _status = new Label { Name = "status", Dock = DockStyle.Fill, AutoSize = false };
        /// <summary>
        /// True only while ShowState fills controls. OnChange ignores events raised during that
        /// time.
        /// </summary>
        private bool _updating;

        public BatchPlotWizardDialog(
            BatchPlotWizardState state,
            Func<BatchPlotWizardState, IList<FrameRecognitionFileResult>> recognize,
            Func<BatchPlotWindowSnapshot> pickWindow,
            Func<BatchPrintSourceSnapshot, DocumentPdfProbeResult> probeOffice,
            Func<BatchPlotWizardState, Action<int, int, string>, BatchPlotWizardExecutionResponse> execute)
        {
            // All five collaborators are required; null throws at construction.
            _state = state ?? throw new ArgumentNullException("state");
            _recognize = recognize ?? throw new ArgumentNullException("recognize");
            _pickWindow = pickWindow ?? throw new ArgumentNullException("pickWindow");
            _probeOffice = probeOffice ?? throw new ArgumentNullException("probeOffice");
            _execute = execute ?? throw new ArgumentNullException("execute");

            Text = "筑衡云道路CAD整合插件 1.0 - 批量打印";
            Width = 1000;
            Height = 760;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;

            // The nine rows alternate auto-sized toolbars with percentage-sized areas: drawings
            // 20%, frames 40%, Office documents 12% and status 28%. Controls are added in that
            // top-to-bottom order.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 12));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 28));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            layout.Controls.Add(Row(
                Caption("基本打印设置 — 图纸："),
                Act("添加图纸...", AddDrawings), Act("添加文件夹...", AddFolder), _inputPath, Act("添加路径", AddPath), _includeSubdirectories,
                Act("移除图纸", RemoveDrawing), Act("重新识别", Recognize),
                Caption("范围"), _scope, Caption("识别"), _recognitionMode,
                Act("框选区域", PickWindow), Act("清除区域", ClearWindow)));
            layout.Controls.Add(_drawings);
            layout.Controls.Add(Row(
                Caption("识别的图框（勾选的打印）："), Act("上移", (s, e) => MoveFrame(-1)), Act("下移", (s, e) => MoveFrame(1)),
                Caption("排序"), _sortMode, _ascending, _axis));
            layout.Controls.Add(_frames);
            layout.Controls.Add(Row(Caption("多文档打印 — Office文档："), Act("添加Office文档...", AddDocuments), Act("移除文档", RemoveDocument)));
            layout.Controls.Add(_documents);
            layout.Controls.Add(Row(
                Caption("设备"), _device, Caption("纸张"), _media, Caption("打印样式"), _styleSheet, Caption("PDF"), _pdfMode,
                Caption("输出目录"), _outputDirectory, Act("浏览...", BrowseOutput), Caption("文件名前缀"), _fileNamePrefix));
            layout.Controls.Add(_status);
            layout.Controls.Add(Row(
                Act("预览", Preview), Act("恢复默认", ResetDefaults), Act("开始打印", Execute),
                Act("关闭", (s, e) => { _state.Cancel(); Close(); })));
            Controls.Add(layout);

            _media.Width = 300;
            _device.Width = 180;
            // Changing the scope or recognition mode invalidates recognition and reruns it at
            // once, so the frame list matches the new choice.
            _scope.SelectedIndexChanged += (s, e) => OnChange(() =>
            {
                _state.SetDefaultDrawingScopeAndInvalidate((BatchPlotDrawingScope)_scope.SelectedIndex);
                RecognizePending();
            });
            _recognitionMode.SelectedIndexChanged += (s, e) => OnChange(() =>
            {
                _state.SetRecognitionModeAndInvalidate((BatchPlotRecognitionMode)_recognitionMode.SelectedIndex);
                RecognizePending();
            });
            // These handlers only write the state; OnChange then refreshes the whole view.
            _includeSubdirectories.CheckedChanged += (s, e) => OnChange(() => _state.UpdateOptions(o => o.IncludeSubdirectories = _includeSubdirectories.Checked));
            _sortMode.SelectedIndexChanged += (s, e) => OnChange(() => _state.SortMode = (BatchPlotSortMode)_sortMode.SelectedIndex);
            _ascending.CheckedChanged += (s, e) => OnChange(() => _state.SortAscending = _ascending.Checked);
            _axis.SelectedIndexChanged += (s, e) => OnChange(() => _state.CoordinateAxis = (BatchPlotCoordinateAxis)_axis.SelectedIndex);
            _pdfMode.SelectedIndexChanged += (s, e) => OnChange(() => _state.PdfMode = (BatchPlotPdfMode)_pdfMode.SelectedIndex);
            _outputDirectory.TextChanged += (s, e) => OnChange(() => _state.OutputDirectory = _outputDirectory.Text.Trim());
            _fileNamePrefix.TextChanged += (s, e) => OnChange(() => _state.FileNamePrefix = _fileNamePrefix.Text.Trim());
            // Device, media and style-sheet changes all go through UpdateOutputSelection, which
            // also saves the output preference.
            _device.SelectedIndexChanged += (s, e) => OnChange(UpdateOutputSelection);
            _media.SelectedIndexChanged += (s, e) => OnChange(UpdateOutputSelection);
            _styleSheet.SelectedIndexChanged += (s, e) => OnChange(UpdateOutputSelection);
            // ItemCheck fires before the check state changes, so e.NewValue is the value to store.
            // Passing false refreshes only the status, so the list is not cleared and refilled in
            // the middle of the check.
            _frames.ItemCheck += (s, e) => OnChange(() =>
                _state.SetFrameApproval(((FrameItem)_frames.Items[e.Index]).Frame, e.NewValue == CheckState.Checked), false);
            _documents.ItemCheck += (s, e) => OnChange(() =>
                _state.SetDocumentApproval(((DocumentItem)_documents.Items[e.Index]).Item.Source.SourceId, e.NewValue == CheckState.Checked), false);
            // Any close, including the window's own close box, cancels the state unless the
            // current revision has been executed.
            FormClosing += (s, e) => { if (!_state.IsCurrentRevisionExecuted) _state.Cancel(); };

            // The first fill shows any message about restoring the recent output selection.
            ShowState(_state.OutputSelection.RecentSelectionRestoreMessage);
        }

        private static ComboBox Choice(string name, string[] items)
        {
            // DropDownList stops free typing, so SelectedIndex is always a list index or −1.
            var box = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
            box.Items.AddRange(items);
            return box;
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        }

        private static Button Act(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>Applies a user change to the state (not while the controls are being filled) and shows the result.</summary>
        private void OnChange(System.Action change, bool refresh = true)
        {
            // Setting selections during ShowState raises change events, and without this guard
            // they would write the displayed values back into the state.
            if (_updating) return;
            try
            {
                change();
                if (refresh) ShowState(string.Empty);
                else ShowStatus(string.Empty);
            }
            catch (Exception exception)
            {
                // A recoverable failure still refreshes every control from the state, so changes
                // the state made before throwing are displayed along with the message.
                if (!IsRecoverable(exception)) throw;
                ShowState(exception.Message);
            }
        }

        private void AddDrawings(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "图纸 (*.dwg;*.dxf)|*.dwg;*.dxf" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // ShowLoad turns load diagnostics into an exception, so OnChange shows them as
                // status after the files that did load appear.
                OnChange(() => ShowLoad(_state.AddInputFilesAndRecognize(dialog.FileNames, _recognize)));
            }
        }

        private void AddFolder(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                OnChange(() => ShowLoad(_state.AddInputFolderAndRecognize(dialog.SelectedPath, _includeSubdirectories.Checked, _recognize).Load));
            }
        }

        /// <summary>Adds the drawing or folder whose path is typed in the box.</summary>
        private void AddPath(object sender, EventArgs e)
        {
            // An existing directory is added as a folder. Any other text is passed on as a file
            // path and left to the state to diagnose.
            string path = _inputPath.Text.Trim();
            if (path.Length == 0) return;
            OnChange(() => ShowLoad(System.IO.Directory.Exists(path)
                ? _state.AddInputFolderAndRecognize(path, _includeSubdirectories.Checked, _recognize).Load
                : _state.AddInputFilesAndRecognize(new[] { path }, _recognize)));
        }

        private void ShowLoad(BatchPlotInputLoadResult load)
        {
            if (load.Diagnostics.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, load.Diagnostics.ToArray()));
        }

        private void RemoveDrawing(object sender, EventArgs e)
        {
            var drawing = _drawings.SelectedItem as DrawingItem;
            // Drawings are removed by path, not by list position.
            if (drawing != null) OnChange(() => _state.RemoveListedDrawings(new[] { drawing.Drawing.Path }));
        }

        private void Recognize(object sender, EventArgs e)
        {
            OnChange(() =>
            {
                // Invalidating first makes RecognizePending redo every drawing, not only those
                // still pending.
                _state.InvalidateRecognitionInputs();
                RecognizePending();
            });
        }

        private void RecognizePending()
        {
            // Runs recognition over the whole state synchronously and applies the results before
            // the view is refreshed.
            _state.ApplyDirectRecognitionResults(_recognize(_state));
        }

        private void PickWindow(object sender, EventArgs e)
        {
            OnChange(() =>
            {
                BatchPlotWindowSnapshot window = _pickWindow();
                // A cancelled pick leaves the state unchanged, but OnChange still refreshes the
                // view.
                if (window == null) return;
                _state.SetPartialWindow(window);
                // The plot window changes what recognition sees, so existing results are
                // invalidated and recognition reruns.
                _state.InvalidateRecognitionInputs();
                RecognizePending();
            });
        }

        private void ClearWindow(object sender, EventArgs e)
        {
            OnChange(() =>
            {
                _state.ClearPartialWindow();
                _state.InvalidateRecognitionInputs();
                RecognizePending();
            });
        }

        private void MoveFrame(int offset)
        {
            var item = _frames.SelectedItem as FrameItem;
            if (item == null) return;
            OnChange(() => _state.MoveFrame(item.Frame, offset));
            // The refresh inside OnChange rebuilds the list and drops the selection, so the moved
            // frame is selected again. If no item matches, FirstOrDefault yields index 0.
            _frames.SelectedIndex = Enumerable.Range(0, _frames.Items.Count).FirstOrDefault(i => ((FrameItem)_frames.Items[i]).Frame == item.Frame);
        }

        private void AddDocuments(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "Office文档 (*.doc;*.docx;*.xls;*.xlsx)|*.doc;*.docx;*.xls;*.xlsx" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                OnChange(() =>
                {
                    // Probe diagnostics become an exception, so they appear as status after the
                    // successfully added documents are shown.
                    BatchPrintDocumentLoadResult load = _state.AddDocumentFilesAndProbe(dialog.FileNames, _probeOffice);
                    if (load.Diagnostics.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, load.Diagnostics.ToArray()));
                });
            }
        }

        private void RemoveDocument(object sender, EventArgs e)
        {
            var document = _documents.SelectedItem as DocumentItem;
            if (document != null) OnChange(() => _state.RemoveDocumentSource(document.Item.Source.SourceId));
        }

        private void BrowseOutput(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = _outputDirectory.Text })
            {
                // Setting the text raises TextChanged, which stores the trimmed path in the state.
                if (dialog.ShowDialog(this) == DialogResult.OK) _outputDirectory.Text = dialog.SelectedPath;
            }
        }

        private void UpdateOutputSelection()
        {
            string device = _device.SelectedItem as string ?? string.Empty;
            var media = _media.SelectedItem as MediaItem;
            // When the chosen device differs from the stored one, the media list on screen was
            // filled for the previous device. An empty media name is passed instead of a stale
            // choice.
            bool deviceChanged = !string.Equals(device, _state.OutputSelection.SelectedDeviceName, StringComparison.OrdinalIgnoreCase);
            _state.UpdateOutputSelection(device, deviceChanged || media == null ? string.Empty : media.Choice.CanonicalName,
                _styleSheet.SelectedItem as string ?? string.Empty);
            BatchPlotOutputPreferenceSaveResult saved = _state.TrySaveValidatedOutputPreference();
            // A failed save with a message becomes a status error. A failed save with an empty
            // message is silent.
            if (!saved.Saved && saved.Message.Length > 0) throw new InvalidOperationException(saved.Message);
        }

        private void Preview(object sender, EventArgs e)
        {
            string preview = null;
            OnChange(() =>
            {
                // The current on-disk output paths are passed in so the plan is checked against
                // files that already exist. An invalid plan throws its errors as a status message.
                BatchPlotPreviewPlan plan = _state.BuildPreviewPlan(_state.CaptureExistingOutputPaths());
                if (!plan.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, plan.Errors.ToArray()));
                string files = plan.OutputPlan == null ? string.Empty : string.Join(Environment.NewLine,
                    plan.OutputPlan.Groups.Select(g => g.TargetPath + "（" + g.Members.Count + " 页）").ToArray());
                preview = "预览：打印 " + plan.Frames.Count + " 个图框、" + _state.ApprovedDocumentItems.Count + " 个Office文档。"
                    + (files.Length == 0 ? string.Empty : Environment.NewLine + files);
            }, false);
            // OnChange ran with refresh false, and an error inside it leaves preview null. The
            // preview text is therefore shown only on success, after OnChange has finished.
            if (preview != null) ShowStatus(preview);
        }

        private void ResetDefaults(object sender, EventArgs e)
        {
            OnChange(() => _state.ResetToDefaults());
        }

        private void Execute(object sender, EventArgs e)
        {
            string message;
            // Execution does not go through OnChange. A state that cannot execute shows the reason
            // and does nothing else.
            if (!_state.CanExecute(out message))
            {
                ShowState(message);
                return;
            }
            try
            {
                BatchPlotWizardExecutionResponse response = _execute(_state, (done, total, text) =>
                {
                    _status.Text = done.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture) + "  " + text;
                    // Refresh repaints the label at once, so progress is visible while _execute is
                    // still running.
                    _status.Refresh();
                });
                BatchPlotBatchResult result = response.Result;
                // The response message is added only when something failed or was skipped. The log
                // path is added only when one is given.
                ShowState("批量打印完成：成功 " + result.SuccessCount + "，失败 " + result.FailedCount + "，跳过 " + result.SkippedCount + "。"
                    + (result.FailedCount + result.SkippedCount > 0 ? response.Message : string.Empty)
                    + (string.IsNullOrEmpty(response.LogPath) ? string.Empty : Environment.NewLine + "详细日志: " + response.LogPath));
            }
            catch (Exception exception)
            {
                if (!IsRecoverable(exception)) throw;
                ShowState("批量打印未完成：" + exception.Message);
            }
        }

        /// <summary>Fills every control from the state, then shows the status.</summary>
        private void ShowState(string message)
        {
            // The flag is cleared in finally, so an exception during filling cannot leave events
            // blocked.
            _updating = true;
            try
            {
                BatchPlotOutputSelectionModel output = _state.OutputSelection;
                // The drawing list is rebuilt from the state on every refresh, with each entry
                // showing that drawing's recognition summary.
                Fill(_drawings, _state.Drawings.Select(d => (object)new DrawingItem(d, _state.GetRecognitionSummary(d.Path))));
                _frames.Items.Clear();
                foreach (BatchPlotFrame frame in _state.GetOrderedFrames()) _frames.Items.Add(new FrameItem(frame), frame.Print);
                _documents.Items.Clear();
                foreach (BatchPrintItem item in _state.DocumentItems) _documents.Items.Add(new DocumentItem(item), item.IsApproved);
                // Enum values are cast straight to indices, which relies on the name arrays
                // keeping enum order.
                _scope.SelectedIndex = (int)_state.Options.DefaultDrawingScope;
                _recognitionMode.SelectedIndex = (int)_state.Options.RecognitionMode;
                _includeSubdirectories.Checked = _state.Options.IncludeSubdirectories;
                _sortMode.SelectedIndex = (int)_state.SortMode;
                _ascending.Checked = _state.SortAscending;
                _axis.SelectedIndex = (int)_state.CoordinateAxis;
                _pdfMode.SelectedIndex = (int)_state.PdfMode;
                // The text is replaced only when its trimmed form differs from the state. Typing
                // "D:\out " stores "D:\out" but keeps the trailing space and the caret where they
                // are.
                if (_outputDirectory.Text.Trim() != (_state.OutputDirectory ?? string.Empty)) _outputDirectory.Text = _state.OutputDirectory ?? string.Empty;
                if (_fileNamePrefix.Text.Trim() != (_state.FileNamePrefix ?? string.Empty)) _fileNamePrefix.Text = _state.FileNamePrefix ?? string.Empty;
                Fill(_device, output.Devices.Cast<object>());
                // A stored name that is missing from the list matches nothing, which leaves the
                // combo box without a selection.
                _device.SelectedItem = output.Devices.FirstOrDefault(d => d == output.SelectedDeviceName);
                Fill(_media, output.Media.Select(m => (object)new MediaItem(m)));
                _media.SelectedItem = _media.Items.Cast<MediaItem>().FirstOrDefault(m => m.Choice.CanonicalName == output.SelectedCanonicalMediaName);
                Fill(_styleSheet, output.ColorDependentStyleSheets.Cast<object>());
                _styleSheet.SelectedItem = output.ColorDependentStyleSheets.FirstOrDefault(s => s == output.SelectedColorDependentStyleSheetName);
            }
            finally
            {
                _updating = false;
            }
            ShowStatus(message);
        }

        private void ShowStatus(string message)
        {
            BatchPlotRecognitionSummary summary = _state.GetRecognitionSummary(null);
            // The lines are the overall recognition summary, the device status, the
            // approved-versus-total frame count (marked when partial-window plotting is on) and
            // the message. Empty lines are dropped.
            _status.Text = string.Join(Environment.NewLine, new[]
            {
                summary.Summary,
                _state.OutputSelection.SelectedDeviceStatusText,
                (_state.Options.PlotAreaMode == BatchPlotPlotAreaMode.PartialWindow ? "部分区域；" : string.Empty)
                    + "待打印图框 " + _state.GetOrderedApprovedFrames().Count + " / " + _state.Frames.Count,
                message ?? string.Empty
            }.Where(x => x.Length > 0).ToArray());
        }

        private static void Fill(ListControl control, IEnumerable<object> items)
        {
            // CheckedListBox derives from ListBox, so this covers both list boxes and combo boxes.
            // Any other ListControl fails the cast.
            System.Collections.IList list = control is ComboBox ? (System.Collections.IList)((ComboBox)control).Items : ((ListBox)control).Items;
            list.Clear();
            foreach (object item in items) list.Add(item);
        }

        private static bool IsRecoverable(Exception exception)
        {
            // These exception types are shown as status text; any other type is rethrown by the
            // callers.
            return exception is InvalidOperationException || exception is ArgumentException
                || exception is System.IO.IOException || exception is UnauthorizedAccessException
                || exception is NotSupportedException || exception is Autodesk.AutoCAD.Runtime.Exception;
        }

        private sealed class DrawingItem
        {
            public DrawingItem(BatchPlotWizardDrawing drawing, BatchPlotRecognitionSummary summary)
            {
                Drawing = drawing;
                Summary = summary;
            }

            public BatchPlotWizardDrawing Drawing { get; private set; }
            public BatchPlotRecognitionSummary Summary { get; private set; }

            public override string ToString()
            {
                // The display text is the file name, the scope name, the recognition summary and
                // then the full path.
                return System.IO.Path.GetFileName(Drawing.Path) + "  [" + ScopeNames[(int)Drawing.Scope] + "]  " + Summary.Summary + "  " + Drawing.Path;
            }
        }

        private sealed class FrameItem
        {
            public FrameItem(BatchPlotFrame frame)
            {
                Frame = frame;
            }

            public BatchPlotFrame Frame { get; private set; }

            public override string ToString()
            {
                // Frame bounds are shown with at most two decimals in the invariant culture, after
                // the drawing file name, space name and entity handle.
                return System.IO.Path.GetFileName(Frame.DrawingPath) + " | " + Frame.SpaceName + " | " + Frame.EntityHandle + " | "
                    + string.Format(CultureInfo.InvariantCulture, "({0:0.##},{1:0.##})-({2:0.##},{3:0.##})", Frame.MinX, Frame.MinY, Frame.MaxX, Frame.MaxY)
                    + " | " + Frame.Note;
            }
        }

        private sealed class DocumentItem
        {
            public DocumentItem(BatchPrintItem item)
            {
                Item = item;
            }

            public BatchPrintItem Item { get; private set; }

            public override string ToString()
            {
                // Shows the document's file name and its page count.
                return System.IO.Path.GetFileName(Item.Source.FullPath) + "（" + Item.Pages.Count + " 页）";
            }
        }

        private sealed class MediaItem
        {
            public MediaItem(BatchPlotMediaChoice choice)
            {
                Choice = choice;
            }

            public BatchPlotMediaChoice Choice { get; private set; }

            public override string ToString()
            {
                // The combo box displays the display name, while the selection is matched and
                // stored by the canonical name.
                return Choice.DisplayName;
            }
        }
    }
}
