/*
 * Presents a Windows Forms dialog where the user enters a table of standard retaining-wall
 * sections and a target wall height, keeps a separate draft for each wall type, and hands
 * validated rows to a caller-supplied draw callback. Each action that uses the data (draw, area,
 * export, import, type switch) first runs ValidateParameters, which rebuilds acceptedRows from the
 * grid text. SaveActiveDraft then copies those rows into wallDrafts under activeWallTypeName, and
 * LoadDraft moves a stored draft back into the grid when the type changes or a file is imported.
 * Edits to cells, row count or target height clear any shown area so results are not left on
 * screen after a change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.RetainingWall;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// State lives in three places: the grid cells (text as typed), acceptedRows (rows parsed and
    /// checked by the latest ValidateParameters run) and wallDrafts (per-type snapshots). Code that
    /// reads acceptedRows must run ValidateParameters first.
    /// </summary>
    internal sealed class RetainingWallParametersDialog : Form
    {
        /// <summary>
        /// Lower bound on table rows, enforced by validation, deletion and the delete button;
        /// validation also compares the target height against the first and last rows.
        /// </summary>
        private const int MinimumRowCount = 2;

        private readonly ComboBox wallType;
        private readonly NumericUpDown targetHeight;
        private readonly DataGridView sectionsGrid;
        private readonly Button deleteRowButton;
        private readonly TextBox sectionArea;
        private readonly ErrorProvider errors;
        /// <summary>
        /// Caller-supplied drawing step; it receives this form as the owner control plus the
        /// request, and may return null or throw, both of which DrawClick turns into a failed
        /// result.
        /// </summary>
        private readonly Func<Control, RetainingWallDrawRequest, RetainingWallDrawResult> drawAction;
        private readonly Button drawButton;
        private readonly Label drawStatus;
        /// <summary>
        /// Tracks a draw in progress; TryBegin gates DrawClick and Complete records the result
        /// whose StatusMessage is shown in drawStatus.
        /// </summary>
        private readonly RetainingWallDrawSessionState drawSession =
            new RetainingWallDrawSessionState();
        /// <summary>
        /// Type whose data the grid currently holds. It lags the combo box during WallTypeChanged,
        /// which lets the outgoing rows be validated under the old type's rules before the switch.
        /// </summary>
        private string activeWallTypeName;
        /// <summary>
        /// Set while code changes the combo box selection itself, so WallTypeChanged ignores those
        /// programmatic changes.
        /// </summary>
        private bool changingWallType;
        /// <summary>
        /// Editing control currently subscribed to ParametersChanged; kept so the handler can be
        /// detached when the grid shows another editor.
        /// </summary>
        private DataGridViewTextBoxEditingControl activeGridEditor;
        /// <summary>
        /// Rows from the latest ValidateParameters run, in grid order. Cleared at the start of each
        /// run and on a target-height failure; after a row failure it holds only the rows before
        /// the failing one.
        /// </summary>
        private readonly List<RetainingWallStandardRowSettings> acceptedRows =
            new List<RetainingWallStandardRowSettings>();
        /// <summary>
        /// Per-type snapshots keyed case-insensitively, so "balanced" and "Balanced" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, WallDraft> wallDrafts =
            new Dictionary<string, WallDraft>(StringComparer.OrdinalIgnoreCase);

        public RetainingWallParametersDialog(PluginSettings settings,
            Func<Control, RetainingWallDrawRequest, RetainingWallDrawResult> drawAction)
        {
            // settings is only read in this constructor, to seed both drafts and the initial
            // target height; the dialog keeps no reference to it.
            if (settings == null) {
                throw new ArgumentNullException("settings");
            }
            this.drawAction = drawAction ?? throw new ArgumentNullException("drawAction");

            Text = "绘制挡土墙断面";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(920, 430);
            ClientSize = new Size(1120, 520);
            MaximizeBox = true;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Shows the validation icon next to the control passed to Fail; it is cleared at the
            // start of each validation.
            errors = new ErrorProvider {
                BlinkStyle = ErrorBlinkStyle.NeverBlink,
                ContainerControl = this
            };

            Controls.Add(new Label {
                AutoSize = true, Font = new Font(Font, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 63, 95), Location = new Point(18, 16),
                Text = "挡土墙标准断面数据"
            });
            Controls.Add(new Label {
                AutoSize = true, ForeColor = Color.DimGray, Location = new Point(18, 43),
                Text = "每行录入一个标准断面；基底坡率直接输入 1:X 的 X，0 表示水平，非 0 时 |X|≥2。"
            });

            GroupBox wallSelection = new GroupBox {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(16, 69), Size = new Size(1088, 70), Text = "断面选择"
            };
            Controls.Add(wallSelection);
            wallSelection.Controls.Add(LabelAt("挡墙类型：", 16, 31, 78));
            wallType = new ComboBox {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(94, 27), Size = new Size(215, 25)
            };
            wallType.Items.Add(new WallTypeItem("Balanced", "衡重式挡土墙"));
            wallType.Items.Add(new WallTypeItem("Gravity", "重力式挡土墙"));
            wallSelection.Controls.Add(wallType);
            wallSelection.Controls.Add(LabelAt("目标墙高 H：", 365, 31, 100));
            // Seeded from the last used type's stored height and clamped to 2..20 by Number;
            // LoadDraft later overwrites it with the selected draft's height.
            targetHeight = Number(settings.GetWallTargetHeight(settings.LastWallType), 2M, 20M, 0.1M);
            targetHeight.Location = new Point(465, 27); targetHeight.Size = new Size(135, 25);
            wallSelection.Controls.Add(targetHeight);
            wallSelection.Controls.Add(LabelAt("m", 607, 31, 25));
            wallSelection.Controls.Add(LabelAt("截面面积：", 650, 31, 82));
            sectionArea = new TextBox {
                BackColor = SystemColors.Control, Location = new Point(732, 27),
                ReadOnly = true, Size = new Size(108, 25), TabStop = false,
                Text = "未计算", TextAlign = HorizontalAlignment.Right
            };
            wallSelection.Controls.Add(sectionArea);
            wallSelection.Controls.Add(LabelAt("m²", 847, 31, 32));

            sectionsGrid = CreateGrid();
            sectionsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left |
                AnchorStyles.Right;
            sectionsGrid.Location = new Point(16, 151);
            sectionsGrid.Size = new Size(1088, 236);
            Controls.Add(sectionsGrid);

            Button addRow = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Location = new Point(16, 398),
                Size = new Size(92, 30), Text = "增加一行"
            }; addRow.Click += AddRowClick; Controls.Add(addRow);
            deleteRowButton = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Location = new Point(116, 398),
                Size = new Size(112, 30), Text = "删除选中行"
            }; deleteRowButton.Click += DeleteRowClick; Controls.Add(deleteRowButton);
            Button importSection = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Location = new Point(240, 398),
                Size = new Size(102, 30), Text = "导入断面"
            }; importSection.Click += ImportSectionClick; Controls.Add(importSection);
            Button exportSection = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Location = new Point(350, 398),
                Size = new Size(102, 30), Text = "导出断面"
            }; exportSection.Click += ExportSectionClick; Controls.Add(exportSection);
            Button calculateArea = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Location = new Point(460, 398),
                Size = new Size(102, 30), Text = "计算面积"
            }; calculateArea.Click += CalculateAreaClick; Controls.Add(calculateArea);

            Label notice = new Label {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(255, 244, 230), BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Color.FromArgb(180, 55, 25),
                Location = new Point(16, 440), Size = new Size(830, 62),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "  仅根据用户输入进行断面几何绘图和尺寸插值；\r\n"
                     + "  不进行结构稳定、承载力、抗滑、抗倾覆或规范符合性验算。"
            };
            Controls.Add(notice);
            drawStatus = new Label {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right, AutoEllipsis = true,
                ForeColor = Color.DimGray, Location = new Point(854, 432),
                Size = new Size(242, 22), TextAlign = ContentAlignment.MiddleRight,
                Text = "填写参数后点击“绘制”。"
            };
            Controls.Add(drawStatus);
            drawButton = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(918, 458),
                Size = new Size(82, 32), Text = "绘制"
            };
            drawButton.Click += DrawClick;
            Controls.Add(drawButton);
            Button cancel = new Button {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right, Location = new Point(1014, 458),
                Size = new Size(82, 32), Text = "关闭"
            };
            cancel.Click += (sender, args) => Close();
            Controls.Add(cancel);
            // Enter triggers DrawClick and Escape triggers the close button.
            AcceptButton = drawButton;
            CancelButton = cancel;

            // Both drafts are built up front so LoadDraft finds an entry for either listed type
            // when the user switches.
            wallDrafts["Balanced"] = CreateDraft(settings, "Balanced");
            wallDrafts["Gravity"] = CreateDraft(settings, "Gravity");
            // Runs before the handlers are attached, so this selection does not reach
            // WallTypeChanged; an unknown LastWallType falls back to the Gravity item.
            SelectWallType(settings.LastWallType);
            // Must be set before LoadDraft, which looks the draft up by this name, and before
            // IsBalanced stops falling back to the combo box.
            activeWallTypeName = WallTypeName;
            LoadDraft(activeWallTypeName);
            // Handlers are attached only after the initial load, so filling the grid and setting
            // the height do not run validation or area invalidation.
            wallType.SelectedIndexChanged += WallTypeChanged;
            sectionsGrid.RowsAdded += GridRowsChanged;
            sectionsGrid.RowsRemoved += GridRowsChanged;
            sectionsGrid.CellValueChanged += ParametersChanged;
            targetHeight.ValueChanged += ParametersChanged;
            // Hides or shows the balanced-only columns for the loaded type.
            UpdateWallTypeColumns();
            UpdateDeleteButton();
        }

        /// <summary>
        /// Reads the combo box directly, so during WallTypeChanged it already reports the newly
        /// picked type while activeWallTypeName still holds the old one; returns Gravity when
        /// nothing is selected.
        /// </summary>
        public string WallTypeName
        {
            get {
                WallTypeItem selected = wallType.SelectedItem as WallTypeItem;
                return selected == null ? "Gravity" : selected.Name;
            }
        }

        /// <summary>
        /// Current spinner value; the spinner bounds keep it within 2..20.
        /// </summary>
        public double TargetHeight { get { return decimal.ToDouble(targetHeight.Value); } }

        /// <summary>
        /// Read-only view over acceptedRows, not a separate list; it reflects whatever the last
        /// validation or import left there and is empty right after an import.
        /// </summary>
        public IList<RetainingWallStandardRowSettings> Rows
        {
            get { return acceptedRows.AsReadOnly(); }
        }

        /// <summary>
        /// Column Name values are the keys used by SetCell, TryReadRow, SetRowValue and
        /// UpdateWallTypeColumns, so renaming one means updating all of them. AllowUserToAddRows is
        /// off, so Rows.Count counts only data rows and grid indexes match acceptedRows indexes
        /// after validation.
        /// </summary>
        private DataGridView CreateGrid()
        {
            DataGridView result = new DataGridView {
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
                ColumnHeadersHeight = 44,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersDefaultCellStyle = {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    WrapMode = DataGridViewTriState.True
                },
                EditMode = DataGridViewEditMode.EditOnEnter, MultiSelect = true,
                RowHeadersVisible = true, RowHeadersWidth = 46,
                RowTemplate = { Height = 28 }, ScrollBars = ScrollBars.Both,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                Columns = {
                    Column("Height", "墙高 H\n(m)", 82), Column("TopWidth", "顶宽\n(m)", 82),
                    Column("UpperBackSlope", "上背坡\n(1:m)", 88),
                    Column("UpperWallHeight", "上墙高\n(m)", 98),
                    Column("BenchWidth", "衡重台宽\n(m)", 104),
                    Column("LowerBackSlope", "下背坡\n(1:m)", 88),
                    Column("BaseSlopeRatioX", "基底坡率\n(1:X)", 94),
                    Column("ToeHeight", "墙趾高\n(m)", 84), Column("ToeWidth", "墙趾宽\n(m)", 84),
                    Column("ToeSlope", "墙趾坡率\n(1:m)", 96), Column("FaceSlope", "面坡\n(1:m)", 88)
                }
            };
            // The Area column is appended last and made read-only; only CalculateAreaClick and
            // InvalidateSectionArea write it, and TryReadRow skips it.
            DataGridViewTextBoxColumn area = Column("Area", "面积\n(m²)", 92);
            area.ReadOnly = true;
            area.DefaultCellStyle.BackColor = SystemColors.Control;
            area.DefaultCellStyle.ForeColor = Color.DimGray;
            result.Columns.Add(area);
            // Row numbers are painted into the headers, data errors are suppressed, and each cell
            // editor is wired to ParametersChanged.
            result.RowPostPaint += GridRowPostPaint;
            result.DataError += GridDataError;
            result.EditingControlShowing += GridEditingControlShowing;
            return result;
        }

        /// <summary>
        /// Columns are not sortable, so the grid order stays the order in which ValidateParameters
        /// requires strictly increasing heights. The 0.### format and empty NullValue apply when a
        /// cell holds a non-string or null value.
        /// </summary>
        private static DataGridViewTextBoxColumn Column(string name, string header, int width)
        {
            return new DataGridViewTextBoxColumn {
                Name = name, HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = width, DefaultCellStyle = {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    Format = "0.###", NullValue = string.Empty,
                    Padding = new Padding(3, 0, 3, 0), WrapMode = DataGridViewTriState.False
                }
            };
        }

        /// <summary>
        /// Builds a draft for one type from stored settings; WallDraft clones the rows so the draft
        /// does not share row objects with the settings.
        /// </summary>
        private static WallDraft CreateDraft(PluginSettings settings, string typeName)
        {
            return new WallDraft(settings.GetWallRows(typeName), settings.GetWallTargetHeight(typeName));
        }

        /// <summary>
        /// Snapshot of one type's rows and target height. The constructor clones each non-null row
        /// and drops null entries, so a draft shares no row objects with its source; a null
        /// sequence gives an empty draft.
        /// </summary>
        private sealed class WallDraft
        {
            public WallDraft(IEnumerable<RetainingWallStandardRowSettings> rows, double targetHeight)
            {
                Rows = new List<RetainingWallStandardRowSettings>();
                if (rows != null) {
                    foreach (RetainingWallStandardRowSettings row in rows) {
                        if (row != null) {
                            Rows.Add(row.Clone());
                        }
                    }
                }
                TargetHeight = targetHeight;
            }
            public List<RetainingWallStandardRowSettings> Rows { get; private set; }
            public double TargetHeight { get; private set; }
        }

        /// <summary>
        /// Replaces the grid contents with a draft's rows and sets the spinner; throws when no
        /// draft exists under the name. Clearing and adding rows raises RowsRemoved/RowsAdded and
        /// setting the height raises ValueChanged, which, once attached, clear the area display.
        /// </summary>
        private void LoadDraft(string typeName)
        {
            WallDraft draft;
            if (!wallDrafts.TryGetValue(typeName, out draft)) {
                throw new InvalidOperationException("Missing wall draft: " + typeName);
            }
            sectionsGrid.Rows.Clear();
            foreach (RetainingWallStandardRowSettings row in draft.Rows) {
                AddGridRow(row);
            }
            // Refreshes an open editor from the new cell value, discarding text typed into the
            // replaced rows.
            sectionsGrid.RefreshEdit();
            SetTargetHeight(draft.TargetHeight);
            UpdateDeleteButton();
        }

        /// <summary>
        /// Clamps into the spinner range because assigning NumericUpDown.Value outside
        /// Minimum..Maximum throws. Example: 25 becomes 20 and 1.5 becomes 2; NaN or infinity makes
        /// Convert.ToDecimal throw OverflowException, and the catch substitutes the minimum.
        /// </summary>
        private void SetTargetHeight(double value)
        {
            decimal decimalValue;
            try {
                decimalValue = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            } catch { decimalValue = targetHeight.Minimum; }
            targetHeight.Value = decimalValue < targetHeight.Minimum ? targetHeight.Minimum :
                (decimalValue > targetHeight.Maximum ? targetHeight.Maximum : decimalValue);
        }

        /// <summary>
        /// Copies acceptedRows, not the grid text, so it must follow a successful
        /// ValidateParameters; each caller does so. It stores under activeWallTypeName, which is
        /// still the outgoing type during a switch.
        /// </summary>
        private void SaveActiveDraft()
        {
            List<RetainingWallStandardRowSettings> cloned =
                new List<RetainingWallStandardRowSettings>();
            foreach (RetainingWallStandardRowSettings row in acceptedRows) {
                cloned.Add(row.Clone());
            }
            wallDrafts[activeWallTypeName] = new WallDraft(cloned, TargetHeight);
        }

        /// <summary>
        /// Tag keeps a clone of the source row so TryReadRow can recover values that are not
        /// editable for the gravity type. Numbers are written as formatted strings, which TryNumber
        /// parses back.
        /// </summary>
        private void AddGridRow(RetainingWallStandardRowSettings row)
        {
            int index = sectionsGrid.Rows.Add();
            DataGridViewRow gridRow = sectionsGrid.Rows[index];
            gridRow.Tag = row.Clone();
            SetCell(gridRow, "Height", row.Height);
            SetCell(gridRow, "TopWidth", row.TopWidth);
            SetCell(gridRow, "UpperBackSlope", row.UpperBackSlope);
            SetCell(gridRow, "UpperWallHeight", row.UpperWallHeight);
            SetCell(gridRow, "BenchWidth", row.BenchWidth);
            SetCell(gridRow, "LowerBackSlope", row.LowerBackSlope);
            SetCell(gridRow, "BaseSlopeRatioX", row.BaseSlopeRatioX);
            SetCell(gridRow, "ToeHeight", row.ToeHeight);
            SetCell(gridRow, "ToeWidth", row.ToeWidth);
            SetCell(gridRow, "ToeSlope", row.ToeSlope);
            SetCell(gridRow, "FaceSlope", row.FaceSlope);
            // Area starts blank until CalculateAreaClick fills it.
            gridRow.Cells["Area"].Value = string.Empty;
        }

        private static void SetCell(DataGridViewRow row, string columnName, double value)
        {
            row.Cells[columnName].Value = Format(value);
        }

        /// <summary>
        /// The new row copies the last row when that row parses, raising the height by 1 m capped
        /// at 20: a last row of 12 gives 13, one of 19.5 gives 20. With no rows or an unparsable
        /// last row, a fixed template with height 6 is used. Only the last row is copied; ordering
        /// is checked later by ValidateParameters.
        /// </summary>
        private void AddRowClick(object sender, EventArgs e)
        {
            RetainingWallStandardRowSettings parsed;
            string error;
            if (sectionsGrid.Rows.Count > 0 && TryReadRow(
                sectionsGrid.Rows[sectionsGrid.Rows.Count - 1], out parsed, out error)) {
                parsed.Height = Math.Min(20.0, parsed.Height + 1.0);
            } else {
                parsed = new RetainingWallStandardRowSettings {
                    Height = 6, TopWidth = 0.8, UpperBackSlope = 0.1, UpperWallHeight = 3,
                    BenchWidth = 1, LowerBackSlope = 0.2, BaseSlopeRatioX = 0,
                    ToeHeight = 0.3, ToeWidth = 0.6, ToeSlope = 0, FaceSlope = 0.1
                };
            }
            AddGridRow(parsed);
            // Selects the new row and moves the current cell to it so the user can start editing
            // it.
            sectionsGrid.ClearSelection();
            sectionsGrid.Rows[sectionsGrid.Rows.Count - 1].Selected = true;
            sectionsGrid.CurrentCell = sectionsGrid.Rows[sectionsGrid.Rows.Count - 1].Cells[0];
            UpdateDeleteButton();
        }

        /// <summary>
        /// Removes selected rows from the highest index down so earlier removals do not shift rows
        /// still pending. At most Rows.Count − 2 rows go: with 5 rows and 4 selected, only the
        /// three highest-indexed are removed. With nothing selected, the current row is removed
        /// instead.
        /// </summary>
        private void DeleteRowClick(object sender, EventArgs e)
        {
            List<DataGridViewRow> selectedRows = new List<DataGridViewRow>();
            foreach (DataGridViewRow row in sectionsGrid.SelectedRows) {
                selectedRows.Add(row);
            }
            selectedRows.Sort((a, b) => b.Index.CompareTo(a.Index));
            int deletableRows = sectionsGrid.Rows.Count - MinimumRowCount;
            // At two rows or fewer nothing can be removed, and the user is told so.
            if (deletableRows <= 0) {
                MessageBox.Show(this, "至少保留两行标准断面数据。", "不能删除",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (selectedRows.Count == 0 && sectionsGrid.CurrentRow != null) {
                selectedRows.Add(sectionsGrid.CurrentRow);
            }
            for (int i = 0; i < selectedRows.Count && i < deletableRows; i++) {
                sectionsGrid.Rows.Remove(selectedRows[i]);
            }
            UpdateDeleteButton();
        }

        /// <summary>
        /// Validates, saves the draft, then calls drawAction synchronously with the draw button
        /// disabled. A null return or an exception becomes a failed result, so the dialog stays
        /// open with its parameters. The session's status message is shown before and after,
        /// coloured by outcome: green for success, orange for success with warning, red for
        /// failure, grey otherwise.
        /// </summary>
        private void DrawClick(object sender, EventArgs e)
        {
            if (!ValidateParameters()) return;
            // If the session refuses to begin, nothing is drawn and the button and status are left
            // unchanged.
            if (!drawSession.TryBegin()) return;
            // Saves the validated rows as this type's draft so they are kept across later type
            // switches.
            SaveActiveDraft();
            RetainingWallDrawRequest request = new RetainingWallDrawRequest(
                WallTypeName, TargetHeight, acceptedRows);
            drawButton.Enabled = false;
            drawStatus.ForeColor = Color.DimGray;
            drawStatus.Text = drawSession.StatusMessage;
            RetainingWallDrawResult result;
            try {
                result = drawAction(this, request) ?? RetainingWallDrawResult.Failed(
                    "绘图回调未返回结果，可重试。");
            } catch (Exception exception) {
                result = RetainingWallDrawResult.Failed("绘制失败：" + exception.Message +
                    "。窗口和当前参数已保留，可修正后重试。");
            }
            drawSession.Complete(result);
            drawButton.Enabled = true;
            drawStatus.Text = drawSession.StatusMessage;
            drawStatus.ForeColor = result.Outcome == RetainingWallDrawOutcome.Success
                ? Color.DarkGreen
                : (result.Outcome == RetainingWallDrawOutcome.SuccessWithWarning
                    ? Color.DarkOrange
                    : (result.Outcome == RetainingWallDrawOutcome.Failed
                        ? Color.DarkRed : Color.DimGray));
        }

        /// <summary>
        /// Clears old results first so a failed validation or calculation leaves nothing from
        /// before. The total uses the target height; each row cell uses the same calculator with
        /// that row's own height against the whole table. Grid row i matches acceptedRows[i]
        /// because validation accepted every row in order.
        /// </summary>
        private void CalculateAreaClick(object sender, EventArgs e)
        {
            InvalidateSectionArea();
            if (!ValidateParameters()) return;
            try {
                double area = RetainingWallSectionAreaCalculator.Calculate(IsBalanced
                    ? RetainingWallType.Balanced : RetainingWallType.Gravity, TargetHeight, acceptedRows);
                sectionArea.Text = RetainingWallSectionAreaCalculator.FormatSquareMetres(
                    area, CultureInfo.CurrentCulture);
                sectionArea.BackColor = Color.FromArgb(232, 245, 233);
                sectionArea.ForeColor = Color.DarkGreen;
                for (int i = 0; i < acceptedRows.Count; i++) {
                    double rowArea = RetainingWallSectionAreaCalculator.Calculate(IsBalanced
                        ? RetainingWallType.Balanced : RetainingWallType.Gravity,
                        acceptedRows[i].Height, acceptedRows);
                    DataGridViewCell areaCell = sectionsGrid.Rows[i].Cells["Area"];
                    areaCell.Value = RetainingWallSectionAreaCalculator.FormatSquareMetres(
                        rowArea, CultureInfo.CurrentCulture);
                    areaCell.Style.BackColor = Color.FromArgb(232, 245, 233);
                    areaCell.Style.ForeColor = Color.DarkGreen;
                }
            } catch (Exception exception) {
                InvalidateSectionArea();
                Fail("截面面积计算失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds acceptedRows from the grid text, stopping at the first problem and returning
        /// false after showing a message; returns true only when every row and the target height
        /// pass. Callers use acceptedRows only after a true result.
        /// </summary>
        private bool ValidateParameters()
        {
            errors.Clear();
            acceptedRows.Clear();
            // Commits text still in a cell editor, so the value just typed is read rather than the
            // last committed one.
            sectionsGrid.EndEdit();
            if (sectionsGrid.Rows.Count < MinimumRowCount) {
                return Fail("至少需要两行标准断面数据。");
            }
            for (int rowIndex = 0; rowIndex < sectionsGrid.Rows.Count; rowIndex++) {
                DataGridViewRow gridRow = sectionsGrid.Rows[rowIndex];
                RetainingWallStandardRowSettings row;
                string parseError;
                if (!TryReadRow(gridRow, out row, out parseError)) {
                    return FailRow(rowIndex, parseError);
                }
                string nonFiniteColumn;
                // When the validator returns false, nonFiniteColumn names the column to report;
                // its header, with the line break replaced by a space, is quoted in the message.
                if (!RetainingWallRowInputValidator.TryFindNonFiniteVisibleField(
                        row, IsBalanced, out nonFiniteColumn)) {
                    return FailRow(rowIndex, "“" +
                        sectionsGrid.Columns[nonFiniteColumn].HeaderText.Replace("\n", " ") +
                        "”必须为有限数值，不能输入 NaN 或无穷大。");
                }
                if (row.Height < 2.0 || row.Height > 20.0) {
                    return FailRow(rowIndex, "墙高必须在 2～20 m 之间。");
                }
                if (row.TopWidth <= 0.0) {
                    return FailRow(rowIndex, "顶宽必须大于 0。");
                }
                if (row.ToeSlope < 0.0) {
                    return FailRow(rowIndex, "墙趾坡率必须为大于或等于 0 的有限数值。");
                }
                // Base slope is the X in 1:X: 0 means horizontal, otherwise |X| must be at least
                // 2, with the sign giving direction. Example: 0, 2 and −3 pass; 1.5 and −1 fail.
                if (row.BaseSlopeRatioX != 0.0 && Math.Abs(row.BaseSlopeRatioX) < 2.0) {
                    return FailRow(rowIndex, "基底坡率按 1:X 输入；X=0 表示水平，非 0 时必须满足 |X|≥2，正负号表示方向。");
                }
                // Toe height must lie strictly inside the row's height: for H = 6, 0.3 passes and
                // 6 fails.
                if (row.ToeHeight <= 0.0 || row.ToeHeight >= row.Height) {
                    return FailRow(rowIndex, "墙趾高必须大于 0 且小于墙高。");
                }
                if (row.ToeWidth <= 0.0) {
                    return FailRow(rowIndex, "墙趾宽必须大于 0。");
                }
                // Upper wall height and bench width are checked only for the balanced type, whose
                // columns show them.
                if (IsBalanced && (row.UpperWallHeight <= 0.0 ||
                                   row.UpperWallHeight >= row.Height)) {
                    return FailRow(rowIndex, "上墙高必须大于 0 且小于墙高。");
                }
                if (IsBalanced && row.BenchWidth <= 0.0) {
                    return FailRow(rowIndex, "衡重台宽必须大于 0。");
                }
                // Compared with the previous accepted row, so heights must strictly increase down
                // the table: 4, 6, 6 fails on the third row.
                if (rowIndex > 0 && row.Height <= acceptedRows[rowIndex - 1].Height) {
                    return FailRow(rowIndex, "墙高必须从上到下严格递增，不能重复。");
                }
                // Rows are appended only after passing every check.
                acceptedRows.Add(row);
            }
            // Target height is checked only after all rows pass; a failure here clears
            // acceptedRows.
            double height = TargetHeight;
            if (!RetainingWallRowInputValidator.IsFinite(height)) {
                acceptedRows.Clear();
                return Fail(targetHeight, "目标墙高必须为有限数值。");
            }
            // The target must lie within the first and last row heights, inclusive: with rows
            // 4..10, 4 and 10 pass and 10.5 fails. acceptedRows holds at least two entries here
            // because the row count was checked first.
            if (height < acceptedRows[0].Height ||
                height > acceptedRows[acceptedRows.Count - 1].Height) {
                acceptedRows.Clear();
                return Fail(targetHeight, "目标墙高必须位于表格首行与末行墙高之间。");
            }
            return true;
        }

        /// <summary>
        /// Validates first so only checked rows are written, and a cancelled file dialog changes
        /// nothing. Save receives the file name, type name, target height and accepted rows; any
        /// exception is shown in a message box rather than rethrown.
        /// </summary>
        private void ExportSectionClick(object sender, EventArgs e)
        {
            if (!ValidateParameters()) return;
            using (SaveFileDialog save = new SaveFileDialog()) {
                save.AddExtension = true; save.DefaultExt = "rwsection";
                save.FileName = "挡土墙标准断面-" + WallTypeName + ".rwsection";
                save.Filter = "挡土墙标准断面 (*.rwsection)|*.rwsection";
                save.OverwritePrompt = true; save.Title = "导出标准挡墙断面";
                if (save.ShowDialog(this) == DialogResult.Cancel) return;
                try {
                    RetainingWallStandardSectionFileCodec.Save(
                        save.FileName, WallTypeName, TargetHeight, acceptedRows);
                    MessageBox.Show(this, "标准断面已导出。文件包含版本和 SHA-256 完整性校验。",
                        "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception exception) {
                    MessageBox.Show(this, "标准断面导出失败，原文件保持不变：" + exception.Message,
                        "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Validates and saves the current draft before opening the file dialog, so the outgoing
        /// type's edits are kept even when the import replaces the grid. Load and apply errors are
        /// caught and reported.
        /// </summary>
        private void ImportSectionClick(object sender, EventArgs e)
        {
            if (!ValidateParameters()) return;
            SaveActiveDraft();
            using (OpenFileDialog open = new OpenFileDialog()) {
                open.CheckFileExists = true; open.DefaultExt = "rwsection";
                open.Filter = "挡土墙标准断面 (*.rwsection)|*.rwsection";
                open.Multiselect = false; open.Title = "导入标准挡墙断面";
                if (open.ShowDialog(this) == DialogResult.Cancel) return;
                try {
                    RetainingWallStandardSectionFile imported =
                        RetainingWallStandardSectionFileCodec.Load(open.FileName);
                    ApplyImportedSection(imported);
                    MessageBox.Show(this, "标准断面已通过版本和完整性校验并载入；请检查后绘制。",
                        "导入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception exception) {
                    MessageBox.Show(this, "标准断面导入失败，当前数据未改变：" + exception.Message,
                        "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Replaces the draft for the imported type, selects that type and loads it into the grid.
        /// changingWallType suppresses WallTypeChanged while the combo box changes, and the finally
        /// block resets it even if loading throws. acceptedRows is cleared because it no longer
        /// matches the grid, so Rows stays empty until the next validation.
        /// </summary>
        private void ApplyImportedSection(RetainingWallStandardSectionFile imported)
        {
            if (imported == null) {
                throw new ArgumentNullException("imported");
            }
            changingWallType = true;
            try {
                wallDrafts[imported.WallTypeName] = new WallDraft(
                    imported.Rows, imported.TargetHeight);
                SelectWallType(imported.WallTypeName);
                activeWallTypeName = imported.WallTypeName;
                LoadDraft(activeWallTypeName);
                UpdateWallTypeColumns();
                acceptedRows.Clear();
                InvalidateSectionArea();
            } finally {
                changingWallType = false;
            }
        }

        /// <summary>
        /// Parses one grid row into a new settings object. For the gravity type, hidden balanced
        /// fields are first filled by RestoreHiddenBalancedFields from the row's Tag (or an empty
        /// row) and the parsed height, which falls back to 6 when the height cell does not parse.
        /// Hidden columns then override those values only when their cells parse and never cause an
        /// error; every visible column except Area must parse, or the first failing header is
        /// reported.
        /// </summary>
        private bool TryReadRow(DataGridViewRow gridRow, out RetainingWallStandardRowSettings value,
            out string error)
        {
            value = new RetainingWallStandardRowSettings(); error = string.Empty;
            if (!IsBalanced) {
                double height;
                if (!TryNumber(gridRow.Cells["Height"].Value, out height)) {
                    height = 6.0;
                }
                RetainingWallStandardRowSettings previous = gridRow.Tag
                    as RetainingWallStandardRowSettings
                    ?? new RetainingWallStandardRowSettings();
                RetainingWallStandardTable.RestoreHiddenBalancedFields(
                    value, previous, height);
            }
            for (int columnIndex = 0; columnIndex < sectionsGrid.Columns.Count; columnIndex++) {
                string columnName = sectionsGrid.Columns[columnIndex].Name;
                DataGridViewCell cell = gridRow.Cells[columnName];
                // Area holds display text, not a row field.
                if (columnName == "Area") continue;
                if (!IsBalanced && (columnName == "UpperWallHeight" ||
                                    columnName == "BenchWidth" ||
                                    columnName == "LowerBackSlope")) {
                    double hiddenValue;
                    if (TryNumber(cell.Value, out hiddenValue)) {
                        SetRowValue(value, columnName, hiddenValue);
                    }
                    continue;
                }
                double parsed;
                if (!TryNumber(cell.Value, out parsed)) {
                    error = "“" + sectionsGrid.Columns[columnIndex].HeaderText.Replace("\n", " ")
                        + "”必须填写有效数字。";
                    return false;
                }
                SetRowValue(value, columnName, parsed);
            }
            return true;
        }

        /// <summary>
        /// Maps a column Name to its field; names not listed, such as Area, are ignored.
        /// </summary>
        private static void SetRowValue(RetainingWallStandardRowSettings row, string columnName,
            double parsed)
        {
            switch (columnName) {
                case "Height": row.Height = parsed; break;
                case "TopWidth": row.TopWidth = parsed; break;
                case "UpperBackSlope": row.UpperBackSlope = parsed; break;
                case "UpperWallHeight": row.UpperWallHeight = parsed; break;
                case "BenchWidth": row.BenchWidth = parsed; break;
                case "LowerBackSlope": row.LowerBackSlope = parsed; break;
                case "BaseSlopeRatioX": row.BaseSlopeRatioX = parsed; break;
                case "ToeHeight": row.ToeHeight = parsed; break;
                case "ToeWidth": row.ToeWidth = parsed; break;
                case "ToeSlope": row.ToeSlope = parsed; break;
                case "FaceSlope": row.FaceSlope = parsed; break;
            }
        }

        /// <summary>
        /// Tries the current culture first, then the invariant culture, so both forms are accepted:
        /// under a culture with comma decimals, "1,5" parses on the first attempt and "1.5" on the
        /// second. A null cell converts to an empty string, which fails both.
        /// </summary>
        private static bool TryNumber(object cellValue, out double value)
        {
            string text = Convert.ToString(cellValue, CultureInfo.CurrentCulture);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture,
                out value) || double.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Validates the outgoing rows under the old type, because IsBalanced reads
        /// activeWallTypeName, which is updated only after the checks. On failure the combo box is
        /// set back with changingWallType raised so this handler does not re-enter. On success the
        /// outgoing draft is saved, the other type's draft is loaded, and the columns and area
        /// display are refreshed.
        /// </summary>
        private void WallTypeChanged(object sender, EventArgs e)
        {
            if (changingWallType) return;
            string nextWallType = WallTypeName;
            // Reselecting the current type does nothing.
            if (string.Equals(nextWallType, activeWallTypeName, StringComparison.OrdinalIgnoreCase)) return;
            sectionsGrid.EndEdit();
            if (!ValidateParameters()) {
                changingWallType = true;
                SelectWallType(activeWallTypeName);
                changingWallType = false;
                return;
            }
            SaveActiveDraft();
            activeWallTypeName = nextWallType;
            LoadDraft(activeWallTypeName);
            UpdateWallTypeColumns();
            InvalidateSectionArea();
        }

        /// <summary>
        /// Shows the three balanced-only columns only for the balanced type and relabels the first
        /// back-slope header for gravity. EndEdit runs first so an editor open in a column about to
        /// be hidden is committed.
        /// </summary>
        private void UpdateWallTypeColumns()
        {
            if (sectionsGrid == null) return;
            sectionsGrid.EndEdit();
            sectionsGrid.SuspendLayout();
            sectionsGrid.Columns["UpperWallHeight"].Visible = IsBalanced;
            sectionsGrid.Columns["BenchWidth"].Visible = IsBalanced;
            sectionsGrid.Columns["LowerBackSlope"].Visible = IsBalanced;
            sectionsGrid.Columns["UpperBackSlope"].HeaderText = IsBalanced
                ? "上背坡\n(1:m)" : "墙背坡\n(1:m)";
            sectionsGrid.ResumeLayout();
            sectionsGrid.Invalidate();
        }

        /// <summary>
        /// Follows activeWallTypeName, falling back to the combo box only before the constructor
        /// first sets it; the comparison ignores case.
        /// </summary>
        private bool IsBalanced
        {
            get { return string.Equals(activeWallTypeName ?? WallTypeName,
                "Balanced", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// A change in row count can cross the two-row minimum and make shown areas outdated, so
        /// both are refreshed.
        /// </summary>
        private void GridRowsChanged(object sender, EventArgs e)
        {
            UpdateDeleteButton();
            InvalidateSectionArea();
        }

        /// <summary>
        /// Shared by cell value changes, the spinner and editor text changes. Changes in the Area
        /// column are ignored because CalculateAreaClick and InvalidateSectionArea write Area cells
        /// themselves; reacting to those writes would clear each area as soon as it is set.
        /// </summary>
        private void ParametersChanged(object sender, EventArgs e)
        {
            DataGridViewCellEventArgs cellArgs = e as DataGridViewCellEventArgs;
            if (cellArgs != null && cellArgs.ColumnIndex >= 0 &&
                sectionsGrid.Columns[cellArgs.ColumnIndex].Name == "Area") {
                return;
            }
            InvalidateSectionArea();
        }

        /// <summary>
        /// Resets the total and every row's area cell to the not-calculated look. The null and
        /// Contains checks guard against calls before the controls or the column exist.
        /// </summary>
        private void InvalidateSectionArea()
        {
            if (sectionArea != null) {
                sectionArea.Text = "未计算";
                sectionArea.BackColor = SystemColors.Control;
                sectionArea.ForeColor = Color.DimGray;
            }
            if (sectionsGrid != null && sectionsGrid.Columns.Contains("Area")) {
                foreach (DataGridViewRow row in sectionsGrid.Rows) {
                    DataGridViewCell areaCell = row.Cells["Area"];
                    areaCell.Value = string.Empty;
                    areaCell.Style.BackColor = SystemColors.Control;
                    areaCell.Style.ForeColor = Color.DimGray;
                }
            }
        }

        /// <summary>
        /// Enabled only above the minimum: on with 3 rows, off with 2.
        /// </summary>
        private void UpdateDeleteButton()
        {
            if (deleteRowButton != null) {
                deleteRowButton.Enabled = sectionsGrid.Rows.Count > MinimumRowCount;
            }
        }

        /// <summary>
        /// Draws the 1-based row number right-aligned in the row header after each row paints. The
        /// text box is the header width less 5 pixels, 41 for the 46-pixel header, and Math.Max
        /// keeps it from going negative.
        /// </summary>
        private static void GridRowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            DataGridView grid = (DataGridView)sender;
            Rectangle bounds = new Rectangle(e.RowBounds.Left, e.RowBounds.Top,
                Math.Max(0, grid.RowHeadersWidth - 5), e.RowBounds.Height);
            TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(CultureInfo.InvariantCulture),
                grid.Font, bounds, grid.RowHeadersDefaultCellStyle.ForeColor,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter |
                TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// The grid may reuse its editing control, so the previous editor's TextChanged handler is
        /// removed before attaching to the new one; without this, one editor could carry several
        /// subscriptions. Hooking TextChanged clears shown areas while the user types, before the
        /// value is committed.
        /// </summary>
        private void GridEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (activeGridEditor != null) {
                activeGridEditor.TextChanged -= ParametersChanged;
            }
            DataGridViewTextBoxEditingControl editor = e.Control as DataGridViewTextBoxEditingControl;
            if (editor != null) {
                editor.TextAlign = HorizontalAlignment.Center;
                editor.TextChanged += ParametersChanged;
            }
            activeGridEditor = editor;
        }

        /// <summary>
        /// Suppresses the grid's data-error exception; bad text is reported later when TryReadRow
        /// parses it.
        /// </summary>
        private static void GridDataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            e.ThrowException = false;
        }

        /// <summary>
        /// Selects the offending row, moves the current cell to its first column and reports the
        /// message prefixed with the 1-based row number; returns false so callers can return it
        /// directly.
        /// </summary>
        private bool FailRow(int rowIndex, string message)
        {
            sectionsGrid.ClearSelection();
            sectionsGrid.Rows[rowIndex].Selected = true;
            sectionsGrid.CurrentCell = sectionsGrid.Rows[rowIndex].Cells[0];
            return Fail(sectionsGrid, "第 " + (rowIndex + 1).ToString(CultureInfo.InvariantCulture) + " 行：" + message);
        }

        /// <summary>
        /// Marks the control with the error icon, focuses it and shows the message; always returns
        /// false.
        /// </summary>
        private bool Fail(Control control, string message)
        {
            errors.SetError(control, message);
            control.Focus();
            return Fail(message);
        }

        private bool Fail(string message)
        {
            MessageBox.Show(this, message, "参数有误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Matches item names ignoring case; an unknown name selects index 1, the Gravity item.
        /// Once the handler is attached, setting SelectedIndex raises SelectedIndexChanged, so
        /// callers that must not trigger a switch set changingWallType first.
        /// </summary>
        private void SelectWallType(string name)
        {
            for (int i = 0; i < wallType.Items.Count; i++) {
                WallTypeItem item = wallType.Items[i] as WallTypeItem;
                if (item != null && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)) {
                    wallType.SelectedIndex = i;
                    return;
                }
            }
            wallType.SelectedIndex = 1;
        }

        /// <summary>
        /// Builds a three-decimal spinner and clamps the initial value into range, using the
        /// minimum when the value cannot become a decimal, as SetTargetHeight does.
        /// </summary>
        private static NumericUpDown Number(double value, decimal minimum, decimal maximum,
            decimal increment)
        {
            NumericUpDown result = new NumericUpDown {
                DecimalPlaces = 3, Increment = increment, Minimum = minimum, Maximum = maximum,
                TextAlign = HorizontalAlignment.Right
            };
            decimal decimalValue;
            try {
                decimalValue = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            } catch { decimalValue = minimum; }
            result.Value = decimalValue < minimum ? minimum : (decimalValue > maximum ? maximum : decimalValue);
            return result;
        }

        /// <summary>
        /// Up to three decimals without trailing zeros: 2.0 gives "2" and 0.12345 gives "0.123".
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        private static Label LabelAt(string text, int left, int top, int width)
        {
            return new Label { Location = new Point(left, top), Size = new Size(width, 23),
                Text = text, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Combo box entry pairing the internal Name used as the draft key with the display text;
        /// ToString supplies what the combo box shows.
        /// </summary>
        private sealed class WallTypeItem
        {
            public WallTypeItem(string name, string displayName)
            {
                Name = name; DisplayName = displayName;
            }
            public string Name { get; private set; }
            public string DisplayName { get; private set; }
            public override string ToString() { return DisplayName; }
        }
    }
}
