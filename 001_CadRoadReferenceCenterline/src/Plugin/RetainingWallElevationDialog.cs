/*
 * Collects the inputs for a retaining-wall elevation drawing into a
 * RetainingWallElevationInputModel, which callers read through Input after the dialog closes with
 * OK. The constructor builds the controls and then loads them from the model. Cell edits and
 * setting changes are pushed back into the model, which supplies chainage, the automatically
 * calculated third field and the ground data, and both grids are then rebuilt from it. A static
 * cache keyed by the drawing session identity holds a snapshot of the model together with the raw
 * control and cell texts. The snapshot is written on Save, on Draw, after a successful terrain
 * read and on close (unless suppressed), and is restored when a dialog for the same session opens.
 * Alignment recognition and terrain reading go through an optional adapter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.Terrain;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// Minimal settings, input, and actionable-status UI for retaining-wall elevation drawing.
    /// </summary>
    internal sealed class RetainingWallElevationDialog : Form
    {
        /// <summary>
        /// Supplies the defaults in CreateInput and the wall rows used for validation;
        /// SaveRememberedSettings writes the chosen values back into it and persists them.
        /// </summary>
        private readonly PluginSettings _settings;
        /// <summary>
        /// Null when the two-argument-less constructors are used with no adapter; then both the
        /// recognize and the terrain buttons return without doing anything.
        /// </summary>
        private readonly IRetainingWallElevationRecognitionAdapter _recognitionAdapter;
        /// <summary>
        /// One row per control section, cleared and rebuilt from Input by RefreshGrid; cells are
        /// addressed by column name, so the names given in BuildGridGroup are keys.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// Read-only mirror of the control sections that shows ground elevation and query status
        /// per section.
        /// </summary>
        private readonly DataGridView _groundGrid = new DataGridView();
        /// <summary>
        /// Index 0 maps to Balanced and index 1 to Gravity, both in LoadInputToControls and in
        /// ReadSettingsControls.
        /// </summary>
        private readonly ComboBox _wallType = NewWallTypeBox();
        /// <summary>
        /// The scale boxes are editable, so they accept either a "1:n" entry or a plain positive
        /// ratio (see TryParseScale).
        /// </summary>
        private readonly ComboBox _elevationScale = NewScaleBox();
        private readonly ComboBox _sectionScale = NewScaleBox();
        /// <summary>
        /// SelectedIndex is cast directly to RetainingWallElevationInputMode, so the item order
        /// here must follow the enum order.
        /// </summary>
        private readonly ComboBox _inputMode = NewInputModeBox();
        private readonly TextBox _annotationTextHeight = new TextBox { Width = 70 };
        private readonly CheckBox _drawHoles = new CheckBox { Text = "绘制泄水孔", AutoSize = true };
        private readonly TextBox _holeOffset = new TextBox();
        private readonly RadioButton _square = new RadioButton { Text = "正方形", AutoSize = true };
        private readonly RadioButton _plum = new RadioButton { Text = "梅花形", AutoSize = true };
        private readonly TextBox _horizontalSpacing = new TextBox();
        private readonly TextBox _verticalSpacing = new TextBox();
        private readonly TextBox _holeSize = new TextBox();
        private readonly CheckBox _outputQuantityTable = new CheckBox { Text = "输出工程量表（平均断面法）", AutoSize = true };
        private readonly CheckBox _includeGroundLines = new CheckBox { Text = "输出沿墙及对应断面的地面线", AutoSize = true };
        private readonly TextBox _groundLeftWidth = new TextBox();
        private readonly TextBox _groundRightWidth = new TextBox();
        private readonly Button _recognizeAlignment = new Button { Text = "识别定位线", Width = 105 };
        private readonly Button _readTerrain = new Button { Text = "从地形读取地面线", Width = 145 };
        private readonly Label _groundSummary = new Label { AutoSize = true };
        /// <summary>
        /// Enabled or disabled together according to the drain-hole checkbox.
        /// </summary>
        private readonly List<Control> _holeControls = new List<Control>();
        /// <summary>
        /// Enabled or disabled together according to the ground-line checkbox.
        /// </summary>
        private readonly List<Control> _groundControls = new List<Control>();
        /// <summary>
        /// Key under which this dialog saves and restores its draft in the shared cache.
        /// </summary>
        private readonly string _drawingSessionIdentity;
        /// <summary>
        /// True when the constructor found a cached draft; RefreshGroundGrid then picks the
        /// "restored" summary texts.
        /// </summary>
        private readonly bool _restoredSessionDraft;
        /// <summary>
        /// Set while a deferred refresh is queued, so several edits in a row post only one
        /// BeginInvoke.
        /// </summary>
        private bool _gridRefreshPending;
        /// <summary>
        /// When true, OnFormClosing does not capture a draft, so the draft saved last survives a
        /// close after an aborted terrain read or a re-recognition that replaced terrain.
        /// </summary>
        private bool _suppressAutomaticCloseDraftSave;
        /// <summary>
        /// Static, so it is shared by every dialog instance in the process and outlives each
        /// dialog; the cache is handed CreateCopy as its copy function.
        /// </summary>
        private static readonly RetainingWallElevationSessionDraftCache<RetainingWallElevationDialogSessionDraft> SessionDrafts = new RetainingWallElevationSessionDraftCache<RetainingWallElevationDialogSessionDraft>(delegate(RetainingWallElevationDialogSessionDraft draft) { return draft.CreateCopy(); });

        /// <summary>
        /// Uses a fixed default session identity, so every dialog built through this overload
        /// shares one draft slot.
        /// </summary>
        internal RetainingWallElevationDialog(PluginSettings settings)
            : this(settings, null, "默认图纸会话")
        {
        }

        internal RetainingWallElevationDialog(PluginSettings settings, IRetainingWallElevationRecognitionAdapter recognitionAdapter)
            : this(settings, recognitionAdapter, "默认图纸会话")
        {
        }
        
        /// <summary>
        /// Order matters: Input must exist before BuildControls and LoadInputToControls, because
        /// setting the checkbox and combo values there fires handlers that read and write Input.
        /// LoadInputToControls fills controls with formatted model values, and RestoreControlTexts
        /// then overwrites them with the texts as typed, which can include unparseable entries.
        /// RefreshGrid builds rows from the model before RestoreGridTexts can overwrite their
        /// cells.
        /// </summary>
        internal RetainingWallElevationDialog(PluginSettings settings, IRetainingWallElevationRecognitionAdapter recognitionAdapter, string drawingSessionIdentity)
        {
            // A null settings object is rejected, because defaults, validation rows and saving all
            // depend on it.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            // An empty identity is rejected, because it is the cache key.
            if (string.IsNullOrEmpty(drawingSessionIdentity))
            {
                throw new ArgumentException("图纸会话标识不能为空。", "drawingSessionIdentity");
            }

            _settings = settings;
            _recognitionAdapter = recognitionAdapter;
            _drawingSessionIdentity = drawingSessionIdentity;
            // A null result means no draft was saved for this session yet, so defaults come from
            // settings instead.
            RetainingWallElevationDialogSessionDraft restoredDraft = CopySessionDraft(_drawingSessionIdentity);
            _restoredSessionDraft = restoredDraft != null;
            // The restored draft's model is passed through CreateSessionDraftCopy rather than used
            // directly, and the dialog edits the result.
            Input = restoredDraft == null ? CreateInput(settings) : restoredDraft.Input.CreateSessionDraftCopy();
            Text = "筑衡云道路CAD整合插件 1.0 - 挡土墙立面绘制";
            Width = 1030;
            Height = 820;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            BuildControls();
            // Setting the ground checkbox and the input mode here can raise CheckedChanged and
            // SelectedIndexChanged, which write back into Input and refresh the grids.
            LoadInputToControls();
            if (restoredDraft != null)
            {
                RestoreControlTexts(restoredDraft);
            }
            RefreshGrid();
            if (restoredDraft != null)
            {
                RestoreGridTexts(restoredDraft);
            }
            RefreshGroundGrid();
        }

        /// <summary>
        /// The edited model; the caller reads it after DialogResult.OK to draw.
        /// </summary>
        internal RetainingWallElevationInputModel Input { get; private set; }

        private void BuildControls()
        {
            // Top-down, non-wrapping and scrollable, so the groups stack vertically in the order
            // they are added below and scroll when the window is smaller.
            FlowLayoutPanel layout = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(8)
            };
            layout.Controls.Add(BuildBasicGroup());
            layout.Controls.Add(BuildGridGroup());
            layout.Controls.Add(BuildGroundGroup());
            layout.Controls.Add(BuildHoleGroup());
            layout.Controls.Add(BuildButtons());
            Controls.Add(layout);
        }

        private GroupBox BuildGroundGroup()
        {
            // Holds the ground-line checkbox, side widths, recognize and terrain buttons, the
            // ground grid and a summary line.
            GroupBox group = NewGroup("定位线与地形地面线", 980, 275);
            _includeGroundLines.Location = new Point(10, 22);
            // Writes the flag into Input at once and rebuilds both grids, so the last column of
            // the section grid and the summary text follow the checkbox without waiting for
            // validation.
            _includeGroundLines.CheckedChanged += delegate
            {
                Input.IncludeGroundLines = _includeGroundLines.Checked;
                UpdateGroundControlsEnabled();
                RefreshGrid();
                RefreshGroundGrid();
            };
            group.Controls.Add(_includeGroundLines);
            AddLabeled(group, "左侧（米）：", _groundLeftWidth, 235, 20, 60);
            AddLabeled(group, "右侧（米）：", _groundRightWidth, 365, 20, 60);
            _recognizeAlignment.Location = new Point(520, 19);
            _recognizeAlignment.Click += RecognizeAlignmentClick;
            _readTerrain.Location = new Point(635, 19);
            _readTerrain.Click += ReadTerrainClick;
            group.Controls.Add(_recognizeAlignment);
            group.Controls.Add(_readTerrain);

            _groundGrid.Location = new Point(10, 58);
            _groundGrid.Size = new Size(960, 165);
            _groundGrid.AllowUserToAddRows = false;
            _groundGrid.AllowUserToDeleteRows = false;
            // Rows are only ever written by RefreshGroundGrid, so the grid does not take user
            // edits.
            _groundGrid.ReadOnly = true;
            _groundGrid.MultiSelect = false;
            _groundGrid.RowHeadersVisible = false;
            _groundGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _groundGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            AddGroundColumn("groundNumber", "序号", 60);
            AddGroundColumn("groundDistance", "距前断面（米）", 125);
            AddGroundColumn("groundChainage", "累计距离（米）", 125);
            AddGroundColumn("groundElevation", "地面线标高（米）", 145);
            AddGroundColumn("groundStatus", "查询状态", 475);
            group.Controls.Add(_groundGrid);

            _groundSummary.Location = new Point(10, 235);
            _groundSummary.ForeColor = SystemColors.GrayText;
            group.Controls.Add(_groundSummary);
            // Everything below except the checkbox itself is switched on and off by
            // UpdateGroundControlsEnabled.
            _groundControls.Add(_groundLeftWidth);
            _groundControls.Add(_groundRightWidth);
            _groundControls.Add(_recognizeAlignment);
            _groundControls.Add(_readTerrain);
            _groundControls.Add(_groundGrid);
            _groundControls.Add(_groundSummary);
            return group;
        }

        private GroupBox BuildBasicGroup()
        {
            GroupBox group = NewGroup("基本设置", 980, 65);
            AddLabeled(group, "墙型：", _wallType, 10, 25, 130);
            AddLabeled(group, "立面比例：", _elevationScale, 260, 25, 130);
            AddLabeled(group, "断面比例：", _sectionScale, 510, 25, 130);
            AddLabeled(group, "标注字高：", _annotationTextHeight, 760, 25, 70);
            return group;
        }

        private GroupBox BuildGridGroup()
        {
            // Control-section table with its input-mode selector and the add, insert and delete
            // buttons.
            GroupBox group = NewGroup("控制断面数据", 980, 340);
            Label modeLabel = new Label { Text = "输入模式：", Location = new Point(10, 27), AutoSize = true };
            _inputMode.Location = new Point(80, 22);
            group.Controls.Add(modeLabel);
            group.Controls.Add(_inputMode);
            // Help label stating that the field outside the chosen mode is computed and kept
            // read-only.
            group.Controls.Add(new Label { Text = "所选模式之外的第三字段由系统自动计算并保持只读。", Location = new Point(345, 27), AutoSize = true, ForeColor = SystemColors.GrayText });

            _grid.Location = new Point(10, 55);
            _grid.Size = new Size(960, 225);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            // EditOnEnter starts editing as soon as a cell is entered, which is why every
            // structural action first calls CommitCurrentCell.
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            _grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            // Column order must match the object array built in RefreshGrid; number, chainage and
            // status are read-only for the whole column, while distance and the three elevation
            // columns are locked per cell in RefreshGrid.
            AddColumn("number", "序号", 55, true);
            AddColumn("distance", "距前断面（米）", 105, false);
            AddColumn("chainage", "累计距离（米）", 105, true);
            AddColumn("height", "墙高（米）", 110, false);
            AddColumn("top", "墙顶标高（米）", 120, false);
            AddColumn("bottom", "墙底标高（米）", 120, false);
            AddColumn("status", "状态", 190, true);
            AddGroundProfileButtonColumn();
            // CellEndEdit pushes typed values into the model, and CellContentClick handles the
            // ground-profile button column.
            _grid.CellEndEdit += GridCellEndEdit;
            _grid.CellContentClick += GridCellContentClick;
            _inputMode.SelectedIndexChanged += InputModeChanged;
            group.Controls.Add(_grid);

            Button add = NewButton("增加断面", 10, 292, AddSection);
            Button insert = NewButton("插入断面", 110, 292, InsertSection);
            Button remove = NewButton("删除断面", 210, 292, RemoveSection);
            group.Controls.Add(add);
            group.Controls.Add(insert);
            group.Controls.Add(remove);
            return group;
        }

        private GroupBox BuildHoleGroup()
        {
            // Drain-hole options plus the quantity-table checkbox; that checkbox is not in
            // _holeControls, so it stays enabled when drain holes are off.
            GroupBox group = NewGroup("泄水孔设置", 980, 105);
            _drawHoles.Location = new Point(10, 22);
            // Only toggles enabled state; the checkbox value reaches the model later through
            // ReadSettingsControls.
            _drawHoles.CheckedChanged += delegate { UpdateHoleControlsEnabled(); };
            group.Controls.Add(_drawHoles);
            AddLabeled(group, "距墙底（米）：", _holeOffset, 150, 20, 70);
            _square.Location = new Point(330, 20);
            _plum.Location = new Point(410, 20);
            group.Controls.Add(_square);
            group.Controls.Add(_plum);
            AddLabeled(group, "水平间距（米）：", _horizontalSpacing, 490, 20, 70);
            AddLabeled(group, "垂直间距（米）：", _verticalSpacing, 660, 20, 70);
            AddLabeled(group, "孔尺寸（米）：", _holeSize, 830, 20, 70);
            _holeControls.Add(_holeOffset);
            _holeControls.Add(_square);
            _holeControls.Add(_plum);
            _holeControls.Add(_horizontalSpacing);
            _holeControls.Add(_verticalSpacing);
            _holeControls.Add(_holeSize);
            _outputQuantityTable.Location = new Point(10, 66);
            group.Controls.Add(_outputQuantityTable);
            return group;
        }

        private FlowLayoutPanel BuildButtons()
        {
            // RightToLeft flow puts the first control added (cancel) at the right edge, with draw
            // and save to its left.
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                Width = 980,
                Height = 42,
                FlowDirection = FlowDirection.RightToLeft
            };
            Button cancel = new Button { Text = "取消", Width = 90 };
            // Closing runs OnFormClosing, so a cancel still captures a draft unless capture is
            // suppressed.
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            Button draw = new Button { Text = "绘制", Width = 90 };
            draw.Click += Draw;
            Button save = new Button { Text = "保存数据", Width = 90 };
            save.Click += Save;
            panel.Controls.Add(cancel);
            panel.Controls.Add(draw);
            panel.Controls.Add(save);
            return panel;
        }

        /// <summary>
        /// CommitCurrentCell comes first so a pending cell edit reaches the model through
        /// CellEndEdit before the row set changes and the grid is rebuilt.
        /// </summary>
        private void AddSection(object sender, EventArgs e)
        {
            CommitCurrentCell();
            Input.AddSection();
            RefreshGrid();
            RefreshGroundGrid();
        }

        private void InsertSection(object sender, EventArgs e)
        {
            CommitCurrentCell();
            // Inserts at the current row's index, or at the end (index = section count) when no
            // cell is current.
            Input.InsertSection(_grid.CurrentCell == null ? Input.ControlSections.Count : _grid.CurrentCell.RowIndex);
            RefreshGrid();
            RefreshGroundGrid();
        }

        private void RemoveSection(object sender, EventArgs e)
        {
            CommitCurrentCell();
            // -1 when nothing is selected; the model decides what to remove and returns false when
            // it refuses.
            int selectedIndex = _grid.CurrentCell == null ? -1 : _grid.CurrentCell.RowIndex;
            if (!Input.RemoveSection(selectedIndex))
            {
                // A false return is reported as a warning that at least two control sections must
                // remain; the grids are refreshed either way.
                MessageBox.Show("至少保留两个控制断面。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            RefreshGrid();
            RefreshGroundGrid();
        }

        /// <summary>
        /// Stores a draft explicitly and clears the suppression flag, so a later close also saves
        /// over it.
        /// </summary>
        private void Save(object sender, EventArgs e)
        {
            CaptureSessionDraft();
            _suppressAutomaticCloseDraftSave = false;
            MessageBox.Show("当前输入与地面数据已保存，仅供当前图纸、当前 AutoCAD 会话使用。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns silently when ground lines are off or there is no adapter. Otherwise it commits
        /// the current cell and reads the settings first, so the model has current values and
        /// ground widths before the adapter runs. A null recognition leaves the model unchanged.
        /// Any exception is shown as a warning and does not close the dialog.
        /// </summary>
        private void RecognizeAlignmentClick(object sender, EventArgs e)
        {
            if (!_includeGroundLines.Checked || _recognitionAdapter == null)
            {
                return;
            }

            try
            {
                CommitCurrentCell();
                ReadSettingsControls();
                // The dialog itself is passed to the adapter.
                RetainingWallAlignmentRecognition recognition = _recognitionAdapter.RecognizeAlignment(this);
                if (recognition == null)
                {
                    return;
                }

                ApplyRecognizedAlignment(recognition);
                RefreshGrid();
                RefreshGroundGrid();
                // After a successful recognition, the retained-side status text from the model is
                // shown.
                MessageBox.Show(Input.GetRetainedSideStatusText(), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("定位线识别失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Terrain can be read only when the model and the adapter both report a current alignment
        /// recognition. A restored draft can carry an alignment in the model while the adapter has
        /// none, and then the user is asked to recognize again.
        /// </summary>
        private void ReadTerrainClick(object sender, EventArgs e)
        {
            if (!_includeGroundLines.Checked || _recognitionAdapter == null)
            {
                return;
            }

            if (!Input.HasRecognizedAlignment || !_recognitionAdapter.HasCurrentAlignmentRecognition)
            {
                MessageBox.Show("重新从地形读取地面线前，请先重新识别当前定位线。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                CommitCurrentCell();
                ReadSettingsControls();
                RetainingWallTerrainRecognitionResult terrainResult = _recognitionAdapter.ReadTerrain(this);
                // A null result, a cancelled command and a rejected result all set suppression, so
                // a close that follows does not replace the draft saved before this attempt.
                if (terrainResult == null)
                {
                    PreserveSavedDraftAfterTerrainAbort();
                    return;
                }

                // A cancelled command also closes the dialog with Cancel; because suppression is
                // set first, OnFormClosing skips its capture.
                if (terrainResult.CancelCommand)
                {
                    PreserveSavedDraftAfterTerrainAbort();
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }

                if (!terrainResult.Accepted)
                {
                    PreserveSavedDraftAfterTerrainAbort();
                    return;
                }

                // Only an accepted result reaches the model, and it is the only path here that
                // saves a new draft.
                ApplySuccessfulTerrainRead(terrainResult.Surface);
            }
            catch (Exception ex)
            {
                // On an exception the model's terrain is cleared by passing null, suppression is
                // set, and both grids are rebuilt to show the cleared state.
                ApplyFailedTerrainRead();
                RefreshGroundGrid();
                RefreshGrid();
                MessageBox.Show("地形读取失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// When the model had ground data before the new alignment is applied, automatic capture on
        /// close is suppressed, so the previously cached draft is what a later dialog restores
        /// unless the user saves or reads terrain again.
        /// </summary>
        private void ApplyRecognizedAlignment(RetainingWallAlignmentRecognition recognition)
        {
            bool hadTerrain = Input.HasGroundData;
            Input.ApplyRecognizedAlignment(recognition);
            if (hadTerrain)
            {
                PreserveSavedDraftAfterTerrainAbort();
            }
        }

        /// <summary>
        /// Sets the flag that OnFormClosing checks; Save, Draw and a successful terrain read clear
        /// it again.
        /// </summary>
        private void PreserveSavedDraftAfterTerrainAbort()
        {
            _suppressAutomaticCloseDraftSave = true;
        }

        private void ApplyFailedTerrainRead()
        {
            PreserveSavedDraftAfterTerrainAbort();
            Input.ApplyRecognizedTerrain(null);
        }

        /// <summary>
        /// Refreshes both grids so the new ground values are visible, then captures a draft and
        /// clears suppression so the terrain just read persists for this session.
        /// </summary>
        private void ApplySuccessfulTerrainRead(TerrainSurface surface)
        {
            Input.ApplyRecognizedTerrain(surface);
            RefreshGroundGrid();
            RefreshGrid();
            CaptureSessionDraft();
            _suppressAutomaticCloseDraftSave = false;
        }

        /// <summary>
        /// ValidateAndShow(true) shows a success message even on this path, before the dialog
        /// closes. Only after validation passes are the draft captured, the remembered settings
        /// written to disk and the result set to OK.
        /// </summary>
        private void Draw(object sender, EventArgs e)
        {
            if (!ValidateAndShow(true))
            {
                return;
            }

            CaptureSessionDraft();
            _suppressAutomaticCloseDraftSave = false;
            SaveRememberedSettings();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Runs for every close path, including Draw, Cancel and the window's close box; unless
        /// suppressed it captures the current state as the session draft before the base handling.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_suppressAutomaticCloseDraftSave)
            {
                CaptureSessionDraft();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Commits the pending cell, copies all setting controls into the model, and validates
        /// against the wall rows for the chosen wall type. ApplyStatus then rebuilds the grid and
        /// writes each row-bound error into its status cell. The first error moves the current cell
        /// to that row's status cell. An error whose RowIndex is outside the grid, such as a
        /// negative index, appears only in the message box.
        /// </summary>
        private bool ValidateAndShow(bool showMessage)
        {
            CommitCurrentCell();
            ReadSettingsControls();
            IList<RetainingWallElevationValidationError> errors = Input.Validate(_settings.GetWallRows(Input.WallType == RetainingWallType.Balanced ? "Balanced" : "Gravity"));
            ApplyStatus(errors);
            if (errors.Count == 0)
            {
                if (showMessage)
                {
                    MessageBox.Show("所有数据检查通过，可以绘制。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return true;
            }
            if (errors[0].RowIndex >= 0 && errors[0].RowIndex < _grid.Rows.Count)
            {
                _grid.CurrentCell = _grid.Rows[errors[0].RowIndex].Cells["status"];
            }
            if (showMessage)
            {
                MessageBox.Show(string.Join(Environment.NewLine, ToStrings(errors).ToArray()), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }

        /// <summary>
        /// Maps the edited column to a model setter and passes the raw text, so the model keeps
        /// what was typed. Distance is also parsed (blank becomes null, garbage becomes NaN). The
        /// rebuild is deferred through QueueGridRefresh because clearing rows inside the grid's own
        /// edit-end event would re-enter its current-cell handling.
        /// </summary>
        private void GridCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Header-row and header-column events carry negative indices and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            string column = _grid.Columns[e.ColumnIndex].Name;
            RetainingWallElevationInputRow row = Input.ControlSections[e.RowIndex];
            if (column == "distance")
            {
                string text = Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
                Input.SetDistanceFromPrevious(e.RowIndex, ParseNullable(text), text);
            }
            else if (column == "height")
            {
                Input.SetElevationValue(e.RowIndex, RetainingWallElevationInputField.WallHeight, Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value));
            }
            else if (column == "top")
            {
                Input.SetElevationValue(e.RowIndex, RetainingWallElevationInputField.TopElevation, Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value));
            }
            else if (column == "bottom")
            {
                Input.SetElevationValue(e.RowIndex, RetainingWallElevationInputField.BottomElevation, Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value));
            }
            QueueGridRefresh();
        }

        /// <summary>
        /// Reacts only to the button column, and only while ground lines are enabled; when they are
        /// disabled RefreshGrid replaces those cells with plain text cells anyway.
        /// </summary>
        private void GridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "groundProfile" || !_includeGroundLines.Checked)
            {
                return;
            }

            RetainingWallGroundProfile profile = Input.GetCrossSectionGroundProfile(e.RowIndex);
            // A null profile means the model has no cross-section data for that row, so nothing
            // opens.
            if (profile == null)
            {
                return;
            }

            ShowGroundProfile(e.RowIndex, profile);
        }

        /// <summary>
        /// A negative index occurs while the selection is cleared and is ignored. Otherwise the
        /// current edit is committed before the mode changes, so the calculated field is recomputed
        /// from up-to-date values.
        /// </summary>
        private void InputModeChanged(object sender, EventArgs e)
        {
            if (_inputMode.SelectedIndex < 0)
            {
                return;
            }
            CommitCurrentCell();
            Input.SetInputMode((RetainingWallElevationInputMode)_inputMode.SelectedIndex);
            RefreshGrid();
        }

        /// <summary>
        /// Posts one refresh to the form's message loop. The pending flag drops duplicate requests
        /// until the posted call runs. Disposal is checked both before posting and when the call
        /// runs, because the form may close in between.
        /// </summary>
        private void QueueGridRefresh()
        {
            if (_gridRefreshPending || IsDisposed || Disposing || _grid.IsDisposed)
            {
                return;
            }
            _gridRefreshPending = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                _gridRefreshPending = false;
                if (IsDisposed || Disposing || _grid.IsDisposed)
                {
                    return;
                }
                RefreshGrid();
                RefreshGroundGrid();
            }));
        }

        /// <summary>
        /// Rebuilds every row from the model, so anything written into cells earlier (restored
        /// texts, validation messages) is lost; callers that need those apply them after this call.
        /// The first row's distance shows "-" and is locked, since it has no previous section. The
        /// cell of the model's calculated field is styled read-only.
        /// </summary>
        private void RefreshGrid()
        {
            _grid.Rows.Clear();
            for (int index = 0; index < Input.ControlSections.Count; index++)
            {
                RetainingWallElevationInputRow row = Input.ControlSections[index];
                // Values follow the column order from BuildGridGroup; the last entry is the button
                // caption, and RowStatus gives either the row's elevation error or the name of the
                // computed field.
                int rowIndex = _grid.Rows.Add(new object[] { (index + 1).ToString(CultureInfo.InvariantCulture), (index == 0 ? "-" : row.DistanceFromPreviousText), Format(Input.GetChainage(index)), row.WallHeightText, row.TopElevationText, row.BottomElevationText, RowStatus(row, Input.CalculatedField), _includeGroundLines.Checked ? "查看数值" : "未启用" });
                _grid.Rows[rowIndex].Cells["distance"].ReadOnly = (index == 0);
                ApplyAutoStyle(_grid.Rows[rowIndex].Cells["height"], Input.CalculatedField == RetainingWallElevationInputField.WallHeight);
                ApplyAutoStyle(_grid.Rows[rowIndex].Cells["top"], Input.CalculatedField == RetainingWallElevationInputField.TopElevation);
                ApplyAutoStyle(_grid.Rows[rowIndex].Cells["bottom"], Input.CalculatedField == RetainingWallElevationInputField.BottomElevation);
                // With ground lines off, the button cell is swapped for a grey read-only text
                // cell, so it cannot be clicked.
                if (!_includeGroundLines.Checked)
                {
                    DataGridViewTextBoxCell disabled = new DataGridViewTextBoxCell();
                    _grid.Rows[rowIndex].Cells["groundProfile"] = disabled;
                    disabled.Value = "未启用";
                    disabled.ReadOnly = true;
                    disabled.Style.BackColor = SystemColors.Control;
                    disabled.Style.ForeColor = SystemColors.GrayText;
                }
            }
        }

        /// <summary>
        /// Uses the parsed DistanceFromPrevious rather than the typed text, so an unparseable
        /// distance shows blank here. The summary is chosen by the first matching case: ground
        /// lines off; restored with ground data; restored with a ground plan only; restored without
        /// alignment; no alignment recognized; ground data present; terrain read attempted without
        /// usable data; otherwise terrain not yet read.
        /// </summary>
        private void RefreshGroundGrid()
        {
            _groundGrid.Rows.Clear();
            for (int index = 0; index < Input.ControlSections.Count; index++)
            {
                RetainingWallElevationInputRow row = Input.ControlSections[index];
                _groundGrid.Rows.Add((index + 1).ToString(CultureInfo.InvariantCulture), index == 0 ? "-" : Format(row.DistanceFromPrevious), Format(Input.GetChainage(index)), Format(Input.GetGroundElevation(index)), Input.GetGroundRowStatus(index));
            }
            _groundSummary.Text = !_includeGroundLines.Checked ? "未勾选：不识别、不提示、不输出任何纵向或横断地面线。" : _restoredSessionDraft && Input.HasGroundData ? "已恢复当前图纸的输入与地面数据，可直接绘图；重新读取地形前请重新识别当前定位线。" : _restoredSessionDraft && Input.HasGroundPlan ? "已恢复当前图纸的输入与定位数据，可直接绘图；尚无可用地面线，重新读取前请重新识别当前定位线。" : _restoredSessionDraft && !Input.HasRecognizedAlignment ? "已恢复当前图纸的输入；请重新识别定位线，并重新从地形读取地面线。" : (!Input.HasRecognizedAlignment ? "请先识别定位线；地面表与控制断面表共用同一组断面距离。" : (Input.HasGroundData ? Input.GetRetainedSideStatusText() + "；地面线已读取；点击控制断面表末列可查看横向地面数值。" : (Input.TerrainReadAttempted ? Input.GetRetainedSideStatusText() + "；本次明确使用无可用地形，地面输出状态为不可用。" : Input.GetRetainedSideStatusText() + "；尚未读取地形，地面输出状态为不可用。")));
        }

        /// <summary>
        /// RefreshGrid runs first so messages from an earlier validation are cleared; row-bound
        /// errors then replace the status text of their rows, and with several errors on one row
        /// the last one shown wins.
        /// </summary>
        private void ApplyStatus(IList<RetainingWallElevationValidationError> errors)
        {
            RefreshGrid();
            foreach (RetainingWallElevationValidationError error in errors)
            {
                if (error.RowIndex >= 0 && error.RowIndex < _grid.Rows.Count)
                {
                    _grid.Rows[error.RowIndex].Cells["status"].Value = error.Message;
                }
            }
        }

        /// <summary>
        /// EndEdit raises CellEndEdit, which is how a value still being typed reaches the model
        /// before it is read or validated.
        /// </summary>
        private void CommitCurrentCell()
        {
            if (_grid.IsCurrentCellInEditMode)
            {
                _grid.EndEdit();
            }
        }

        /// <summary>
        /// Radio buttons are set as a pair: any pattern other than Square checks the staggered
        /// button. The enabled states and the ground grid are refreshed at the end, because
        /// checkbox values set here may not raise CheckedChanged if they are unchanged.
        /// </summary>
        private void LoadInputToControls()
        {
            _wallType.SelectedIndex = Input.WallType == RetainingWallType.Balanced ? 0 : 1;
            _inputMode.SelectedIndex = (int)Input.InputMode;
            _elevationScale.Text = FormatScale(Input.ElevationScale);
            _sectionScale.Text = FormatScale(Input.SectionScale);
            _annotationTextHeight.Text = FormatTextHeight(Input.AnnotationTextHeight);
            _drawHoles.Checked = Input.DrawDrainHoles;
            _holeOffset.Text = Format(Input.DrainHoleOffsetFromBottom);
            _square.Checked = Input.DrainHolePattern == RetainingWallDrainHolePattern.Square;
            _plum.Checked = !_square.Checked;
            _horizontalSpacing.Text = Format(Input.DrainHoleHorizontalSpacing);
            _verticalSpacing.Text = Format(Input.DrainHoleVerticalSpacing);
            _holeSize.Text = Format(Input.DrainHoleSize);
            _outputQuantityTable.Checked = Input.OutputQuantityTable;
            _includeGroundLines.Checked = Input.IncludeGroundLines;
            _groundLeftWidth.Text = Format(Input.GroundLeftWidth);
            _groundRightWidth.Text = Format(Input.GroundRightWidth);
            UpdateHoleControlsEnabled();
            UpdateGroundControlsEnabled();
            RefreshGroundGrid();
        }

        private void ReadSettingsControls()
        {
            ReadSettingsControls(true);
        }

        /// <summary>
        /// Entries that cannot be parsed are stored as NaN rather than rejected, so Validate can
        /// report them. With rebuildGroundPlan true, the widths go through SetGroundWidths on the
        /// model instead of being assigned directly.
        /// </summary>
        private void ReadSettingsControls(bool rebuildGroundPlan)
        {
            double scale;
            // "1:50" becomes 0.02, and "0.02" typed directly gives the same value.
            Input.ElevationScale = TryParseScale(_elevationScale.Text, out scale) ? scale : Double.NaN;
            Input.SectionScale = TryParseScale(_sectionScale.Text, out scale) ? scale : Double.NaN;
            Input.AnnotationTextHeight = ParseOrNaN(_annotationTextHeight.Text);
            Input.WallType = _wallType.SelectedIndex == 0 ? RetainingWallType.Balanced : RetainingWallType.Gravity;
            Input.DrawDrainHoles = _drawHoles.Checked;
            Input.OutputQuantityTable = _outputQuantityTable.Checked;
            Input.IncludeGroundLines = _includeGroundLines.Checked;
            double leftWidth = ParseOrNaN(_groundLeftWidth.Text);
            double rightWidth = ParseOrNaN(_groundRightWidth.Text);
            if (rebuildGroundPlan)
            {
                Input.SetGroundWidths(leftWidth, rightWidth);
            }
            else
            {
                Input.GroundLeftWidth = leftWidth;
                Input.GroundRightWidth = rightWidth;
            }
            Input.DrainHoleOffsetFromBottom = ParseOrNaN(_holeOffset.Text);
            Input.DrainHoleHorizontalSpacing = ParseOrNaN(_horizontalSpacing.Text);
            Input.DrainHoleVerticalSpacing = ParseOrNaN(_verticalSpacing.Text);
            Input.DrainHoleSize = ParseOrNaN(_holeSize.Text);
            // The checked plum button maps to Staggered; anything else maps to Square.
            Input.DrainHolePattern = _plum.Checked ? RetainingWallDrainHolePattern.Staggered : RetainingWallDrainHolePattern.Square;
        }

        /// <summary>
        /// Stores a copy of the model together with the raw text of every setting box and editable
        /// cell, so entries the model holds as NaN reappear as typed on restore. If the grid has
        /// fewer rows than the model has sections, the missing rows are stored as empty strings.
        /// </summary>
        private void CaptureSessionDraft()
        {
            CommitCurrentCell();
            ReadSettingsControls(true);
            List<RetainingWallElevationDialogRowDraft> rows = new List<RetainingWallElevationDialogRowDraft>();
            for (int index = 0; index < Input.ControlSections.Count; index++)
            {
                DataGridViewRow row = index < _grid.Rows.Count ? _grid.Rows[index] : null;
                rows.Add(new RetainingWallElevationDialogRowDraft(CellText(row, "distance"), CellText(row, "height"), CellText(row, "top"), CellText(row, "bottom")));
            }
            RetainingWallElevationDialogSessionDraft draft = new RetainingWallElevationDialogSessionDraft(Input.CreateSessionDraftCopy(), _elevationScale.Text, _sectionScale.Text, _annotationTextHeight.Text, _holeOffset.Text, _horizontalSpacing.Text, _verticalSpacing.Text, _holeSize.Text, _groundLeftWidth.Text, _groundRightWidth.Text, rows);
            // Saves under this session's identity in the static cache.
            SessionDrafts.Save(_drawingSessionIdentity, draft);
        }

        /// <summary>
        /// Returns null when nothing has been saved for the identity; the constructor relies on
        /// that to choose defaults.
        /// </summary>
        private static RetainingWallElevationDialogSessionDraft CopySessionDraft(string drawingSessionIdentity)
        {
            return SessionDrafts.Restore(drawingSessionIdentity);
        }

        /// <summary>
        /// Only control texts change here; the model was already taken from the draft, and these
        /// texts are read into it again at the next ReadSettingsControls.
        /// </summary>
        private void RestoreControlTexts(RetainingWallElevationDialogSessionDraft draft)
        {
            _elevationScale.Text = draft.ElevationScaleText;
            _sectionScale.Text = draft.SectionScaleText;
            _annotationTextHeight.Text = draft.AnnotationTextHeightText;
            _holeOffset.Text = draft.HoleOffsetText;
            _horizontalSpacing.Text = draft.HorizontalSpacingText;
            _verticalSpacing.Text = draft.VerticalSpacingText;
            _holeSize.Text = draft.HoleSizeText;
            _groundLeftWidth.Text = draft.GroundLeftWidthText;
            _groundRightWidth.Text = draft.GroundRightWidthText;
        }

        /// <summary>
        /// Uses the smaller count, so a draft with more or fewer rows than the model never indexes
        /// past either list.
        /// </summary>
        private void RestoreGridTexts(RetainingWallElevationDialogSessionDraft draft)
        {
            int count = Math.Min(_grid.Rows.Count, draft.Rows.Count);
            for (int index = 0; index < count; index++)
            {
                RetainingWallElevationDialogRowDraft row = draft.Rows[index];
                _grid.Rows[index].Cells["distance"].Value = row.DistanceText;
                _grid.Rows[index].Cells["height"].Value = row.WallHeightText;
                _grid.Rows[index].Cells["top"].Value = row.TopElevationText;
                _grid.Rows[index].Cells["bottom"].Value = row.BottomElevationText;
            }
        }

        /// <summary>
        /// An absent row yields an empty string, and a null cell value also becomes an empty string
        /// through Convert.ToString.
        /// </summary>
        private static string CellText(DataGridViewRow row, string name)
        {
            return row == null ? string.Empty : Convert.ToString(row.Cells[name].Value);
        }

        /// <summary>
        /// Copies the validated model values into settings, including the model's own
        /// remembered-settings object, then writes them to the default settings path; it runs only
        /// from Draw, after validation has passed.
        /// </summary>
        private void SaveRememberedSettings()
        {
            _settings.LastWallType = Input.WallType == RetainingWallType.Balanced ? "Balanced" : "Gravity";
            _settings.RetainingWallElevationElevationScale = Input.ElevationScale;
            _settings.RetainingWallElevationSectionScale = Input.SectionScale;
            _settings.RetainingWallElevationDrawDrainHoles = Input.DrawDrainHoles;
            _settings.RetainingWallElevationDrainHoleOffsetFromBottom = Input.DrainHoleOffsetFromBottom;
            _settings.RetainingWallElevationDrainHolePattern = (int)Input.DrainHolePattern;
            _settings.RetainingWallElevationDrainHoleHorizontalSpacing = Input.DrainHoleHorizontalSpacing;
            _settings.RetainingWallElevationDrainHoleVerticalSpacing = Input.DrainHoleVerticalSpacing;
            _settings.RetainingWallElevationDrainHoleSize = Input.DrainHoleSize;
            _settings.RetainingWallAnnotationTextHeight = Input.AnnotationTextHeight;
            _settings.RetainingWallElevationDialog = Input.ToRememberedSettings();
            new SettingsStore(SettingsStore.GetDefaultPath()).Save(_settings);
        }

        private void UpdateHoleControlsEnabled()
        {
            foreach (Control control in _holeControls)
            {
                control.Enabled = _drawHoles.Checked;
            }
        }

        private void UpdateGroundControlsEnabled()
        {
            foreach (Control control in _groundControls)
            {
                control.Enabled = _includeGroundLines.Checked;
            }
        }

        /// <summary>
        /// A saved dialog snapshot in settings takes precedence over the individual fields. Either
        /// way, drain holes start switched off. The text height always comes from the separate
        /// annotation setting. A pattern value of 1 means Staggered and any other value means
        /// Square. LastWallType is compared to "Balanced" without regard to case, and any other
        /// value gives Gravity.
        /// </summary>
        private static RetainingWallElevationInputModel CreateInput(PluginSettings settings)
        {
            if (settings.RetainingWallElevationDialog != null)
            {
                RetainingWallElevationInputModel remembered = RetainingWallElevationInputModel.FromRememberedSettings(settings.RetainingWallElevationDialog);
                remembered.AnnotationTextHeight = settings.RetainingWallAnnotationTextHeight;
                remembered.DrawDrainHoles = false;
                return remembered;
            }
            return new RetainingWallElevationInputModel
            {
                WallType = String.Equals(settings.LastWallType, "Balanced", StringComparison.OrdinalIgnoreCase) ? RetainingWallType.Balanced : RetainingWallType.Gravity,
                ElevationScale = settings.RetainingWallElevationElevationScale,
                SectionScale = settings.RetainingWallElevationSectionScale,
                DrawDrainHoles = false,
                DrainHoleOffsetFromBottom = settings.RetainingWallElevationDrainHoleOffsetFromBottom,
                DrainHolePattern = settings.RetainingWallElevationDrainHolePattern == 1 ? RetainingWallDrainHolePattern.Staggered : RetainingWallDrainHolePattern.Square,
                DrainHoleHorizontalSpacing = settings.RetainingWallElevationDrainHoleHorizontalSpacing,
                DrainHoleVerticalSpacing = settings.RetainingWallElevationDrainHoleVerticalSpacing,
                DrainHoleSize = settings.RetainingWallElevationDrainHoleSize,
                AnnotationTextHeight = settings.RetainingWallAnnotationTextHeight
            };
        }

        private static ComboBox NewWallTypeBox()
        {
            ComboBox box = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(new object[] { "衡重式", "重力式" });
            return box;
        }

        private static ComboBox NewInputModeBox()
        {
            ComboBox box = new ComboBox { Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            box.Items.AddRange(new object[] { "墙高 + 墙顶标高", "墙顶标高 + 墙底标高", "墙高 + 墙底标高" });
            return box;
        }

        private static ComboBox NewScaleBox()
        {
            ComboBox box = new ComboBox { Width = 130 };
            // Offers common ratios, but free text is allowed because the box is not a drop-down
            // list.
            box.Items.AddRange(new object[] { "1:20", "1:25", "1:50", "1:100", "1:200" });
            return box;
        }

        private static GroupBox NewGroup(string text, int width, int height)
        {
            return new GroupBox { Text = text, Width = width, Height = height };
        }

        /// <summary>
        /// The caption sits 4 px lower than the control so their texts line up, and the control
        /// starts 2 px right of the caption's preferred width; for example, a caption at x = 10
        /// with a preferred width of 40 puts the control at x = 52.
        /// </summary>
        private static void AddLabeled(Control parent, string label, Control control, int x, int y, int width)
        {
            Label caption = new Label { Text = label, Location = new Point(x, y + 4), AutoSize = true };
            control.Location = new Point(x + caption.PreferredWidth + 2, y);
            control.Width = width;
            parent.Controls.Add(caption);
            parent.Controls.Add(control);
        }

        private Button NewButton(string text, int x, int y, EventHandler handler)
        {
            Button button = new Button { Text = text, Location = new Point(x, y), Width = 90 };
            button.Click += handler;
            return button;
        }

        private void AddColumn(string name, string header, int width, bool readOnly)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        private void AddGroundColumn(string name, string header, int width)
        {
            _groundGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }

        /// <summary>
        /// With UseColumnTextForButtonValue false, each button shows its own cell value, which
        /// RefreshGrid sets to either a view caption or a disabled caption.
        /// </summary>
        private void AddGroundProfileButtonColumn()
        {
            _grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "groundProfile",
                HeaderText = "断面地面线",
                Width = 120,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                UseColumnTextForButtonValue = false
            });
        }

        /// <summary>
        /// Opens a modal table owned by this dialog, with one row per sample in the profile; the
        /// using blocks dispose the viewer and its grid after ShowDialog returns. Samples without a
        /// value show a blank elevation, and the status text comes from the model's shared
        /// formatter.
        /// </summary>
        private void ShowGroundProfile(int rowIndex, RetainingWallGroundProfile profile)
        {
            using (Form viewer = new Form())
            using (DataGridView list = new DataGridView())
            {
                viewer.Text = "第 " + (rowIndex + 1).ToString(CultureInfo.InvariantCulture) + " 个断面地面线数值";
                viewer.Width = 700;
                viewer.Height = 430;
                viewer.StartPosition = FormStartPosition.CenterParent;
                list.Dock = DockStyle.Fill;
                list.ReadOnly = true;
                list.AllowUserToAddRows = false;
                list.AllowUserToDeleteRows = false;
                list.RowHeadersVisible = false;
                list.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                list.Columns.Add("offset", "断面局部偏距（米）");
                list.Columns.Add("x", "横坐标（米）");
                list.Columns.Add("y", "纵坐标（米）");
                list.Columns.Add("elevation", "地面标高（米）");
                list.Columns.Add("query", "查询状态");
                for (int index = 0; index < profile.Samples.Count; index++)
                {
                    RetainingWallGroundSample sample = profile.Samples[index];
                    list.Rows.Add(Format(sample.Abscissa), Format(sample.X), Format(sample.Y), sample.HasValue ? Format(sample.Elevation) : String.Empty, RetainingWallElevationInputModel.GroundQueryStatusText(sample.QueryStatus));
                }
                viewer.Controls.Add(list);
                viewer.ShowDialog(this);
            }
        }

        /// <summary>
        /// Automatic cells are read-only and greyed, editable ones use window colours; the
        /// selection colours are set to the same system highlight so both kinds highlight alike.
        /// </summary>
        private static void ApplyAutoStyle(DataGridViewCell cell, bool isAutomatic)
        {
            cell.ReadOnly = isAutomatic;
            cell.Style.BackColor = isAutomatic ? SystemColors.Control : SystemColors.Window;
            cell.Style.ForeColor = isAutomatic ? SystemColors.GrayText : SystemColors.WindowText;
            cell.Style.SelectionBackColor = SystemColors.Highlight;
            cell.Style.SelectionForeColor = SystemColors.HighlightText;
        }

        /// <summary>
        /// A row's elevation error takes precedence over the automatic-field label. The default
        /// branch covers BottomElevation and any other value of the enum.
        /// </summary>
        private static string RowStatus(RetainingWallElevationInputRow row, RetainingWallElevationInputField calculatedField)
        {
            string error = row.GetElevationError();
            if (!String.IsNullOrEmpty(error))
            {
                return error;
            }
            string field;
            switch (calculatedField)
            {
                case RetainingWallElevationInputField.WallHeight: field = "墙高"; break;
                case RetainingWallElevationInputField.TopElevation: field = "墙顶标高"; break;
                default: field = "墙底标高"; break;
            }
            return "自动计算：" + field + "（只读）";
        }

        private static List<string> ToStrings(IList<RetainingWallElevationValidationError> errors)
        {
            List<string> strings = new List<string>();
            foreach (RetainingWallElevationValidationError error in errors)
            {
                strings.Add(error.ToString());
            }
            return strings;
        }

        /// <summary>
        /// Up to three decimals with invariant culture, and trailing zeros dropped: 12.34567
        /// becomes "12.346", 5.0 becomes "5", and null becomes an empty string.
        /// </summary>
        private static string Format(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : String.Empty;
        }

        /// <summary>
        /// Keeps at least one decimal: 3 becomes "3.0" and 2.5 becomes "2.5".
        /// </summary>
        private static string FormatTextHeight(double value)
        {
            return value.ToString("0.0###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for blank or whitespace text and NaN for text that parses in neither
        /// culture, so callers can tell an empty entry from an invalid one. The current culture is
        /// tried first and the invariant culture second. In a comma-decimal culture, "2.5" fails
        /// the first attempt and then parses as 2.5 in the invariant culture.
        /// </summary>
        private static double? ParseNullable(object source)
        {
            string text = Convert.ToString(source);
            if (String.IsNullOrEmpty(text) || text.Trim().Length == 0)
            {
                return null;
            }
            double parsed;
            if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    return Double.NaN;
                }
            }
            return parsed;
        }

        /// <summary>
        /// Collapses blank and invalid input into NaN for the model's numeric settings.
        /// </summary>
        private static double ParseOrNaN(string text)
        {
            double? parsed = ParseNullable(text);
            return parsed.HasValue ? parsed.Value : Double.NaN;
        }

        /// <summary>
        /// A "1:n" entry is parsed in the invariant culture and must have n &gt; 0; "1:50" gives
        /// 0.02, while "1:0" and "1:abc" fail. Any other entry must be a positive finite number. On
        /// failure, value stays NaN.
        /// </summary>
        private static bool TryParseScale(string text, out double value)
        {
            value = Double.NaN;
            string trimmed = (text ?? String.Empty).Trim();
            if (trimmed.StartsWith("1:", StringComparison.Ordinal))
            {
                double denominator;
                if (!Double.TryParse(trimmed.Substring(2), NumberStyles.Float, CultureInfo.InvariantCulture, out denominator) || denominator <= 0)
                {
                    return false;
                }
                value = 1 / denominator;
                return true;
            }
            double? parsed = ParseNullable(trimmed);
            if (!parsed.HasValue || parsed.Value <= 0 || Double.IsNaN(parsed.Value) || Double.IsInfinity(parsed.Value))
            {
                return false;
            }
            value = parsed.Value;
            return true;
        }
        
        /// <summary>
        /// Shows "1:n" when 1/value is within 1e-8 of a whole number: 0.02 gives 50 and is shown as
        /// "1:50", while 0.03 gives 33.33… and is shown as "0.03". Zero, negative and NaN values
        /// skip the ratio form.
        /// </summary>
        private static string FormatScale(double value)
        {
            if (value > 0)
            {
                double denominator = 1 / value;
                if (Math.Abs(denominator - Math.Round(denominator)) < 1e-8)
                {
                    return "1:" + Math.Round(denominator).ToString(CultureInfo.InvariantCulture);
                }
            }
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Immutable snapshot of one dialog state: a model copy plus raw setting texts and per-row
        /// cell texts. Null texts are stored as empty strings, and the constructor copies the model
        /// and every row itself.
        /// </summary>
        private sealed class RetainingWallElevationDialogSessionDraft
        {
            internal RetainingWallElevationDialogSessionDraft(RetainingWallElevationInputModel input, string elevationScaleText, string sectionScaleText, string annotationTextHeightText, string holeOffsetText, string horizontalSpacingText, string verticalSpacingText, string holeSizeText, string groundLeftWidthText, string groundRightWidthText, IList<RetainingWallElevationDialogRowDraft> rows)
            {
                Input = input.CreateSessionDraftCopy();
                ElevationScaleText = elevationScaleText ?? String.Empty;
                SectionScaleText = sectionScaleText ?? String.Empty;
                AnnotationTextHeightText = annotationTextHeightText ?? String.Empty;
                HoleOffsetText = holeOffsetText ?? String.Empty;
                HorizontalSpacingText = horizontalSpacingText ?? String.Empty;
                VerticalSpacingText = verticalSpacingText ?? String.Empty;
                HoleSizeText = holeSizeText ?? String.Empty;
                GroundLeftWidthText = groundLeftWidthText ?? String.Empty;
                GroundRightWidthText = groundRightWidthText ?? String.Empty;
                Rows = new List<RetainingWallElevationDialogRowDraft>();
                for (int index = 0; index < rows.Count; index++)
                {
                    Rows.Add(rows[index].CreateCopy());
                }
            }

            internal RetainingWallElevationInputModel Input { get; private set; }
            internal string ElevationScaleText { get; private set; }
            internal string SectionScaleText { get; private set; }
            internal string AnnotationTextHeightText { get; private set; }
            internal string HoleOffsetText { get; private set; }
            internal string HorizontalSpacingText { get; private set; }
            internal string VerticalSpacingText { get; private set; }
            internal string HoleSizeText { get; private set; }
            internal string GroundLeftWidthText { get; private set; }
            internal string GroundRightWidthText { get; private set; }
            internal IList<RetainingWallElevationDialogRowDraft> Rows { get; private set; }

            /// <summary>
            /// Goes through the constructor again, which takes a new model copy and copies each
            /// row.
            /// </summary>
            internal RetainingWallElevationDialogSessionDraft CreateCopy()
            {
                return new RetainingWallElevationDialogSessionDraft(Input, ElevationScaleText, SectionScaleText, AnnotationTextHeightText, HoleOffsetText, HorizontalSpacingText, VerticalSpacingText, HoleSizeText, GroundLeftWidthText, GroundRightWidthText, Rows);
            }
        }

        /// <summary>
        /// Raw texts of the four editable cells of one control-section row, with null stored as an
        /// empty string.
        /// </summary>
        private sealed class RetainingWallElevationDialogRowDraft
        {
            internal RetainingWallElevationDialogRowDraft(string distanceText, string wallHeightText, string topElevationText, string bottomElevationText)
            {
                DistanceText = distanceText ?? String.Empty;
                WallHeightText = wallHeightText ?? String.Empty;
                TopElevationText = topElevationText ?? String.Empty;
                BottomElevationText = bottomElevationText ?? String.Empty;
            }

            internal string DistanceText { get; private set; }
            internal string WallHeightText { get; private set; }
            internal string TopElevationText { get; private set; }
            internal string BottomElevationText { get; private set; }

            internal RetainingWallElevationDialogRowDraft CreateCopy()
            {
                return new RetainingWallElevationDialogRowDraft(DistanceText, WallHeightText, TopElevationText, BottomElevationText);
            }
        }
    }
}
