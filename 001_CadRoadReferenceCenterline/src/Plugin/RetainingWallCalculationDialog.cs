/*
 * Shows one retaining-wall section built from the saved standard rows for the chosen type and
 * height, lets the user edit engineering inputs that are kept as one draft per wall type, and on
 * 计算 turns the grids into a calculation input and runs either the prototype or the D30
 * gravity-wall calculator. currentType names the type whose draft the input grid currently holds,
 * and grid edits are written into that draft before the type changes. Any change to height, path
 * or either grid clears the output, so results never describe other inputs. Row indexes tie the
 * grids, the label arrays and NumericFields together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.Commands;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.RetainingWall;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>
    /// The RDWALLCALC workbench: the wall from the RDWALL standard rows (type and height), its engineering inputs
    /// (a draft per wall type, each value with its source; empty stays RequiredMissing), the D30 session inputs
    /// (not saved), and the result items and calculation book of the prototype or the D30 gravity-wall path.
    /// </summary>
    internal sealed class RetainingWallCalculationDialog : Form
    {
        /// <summary>
        /// These texts are both the combo items and the key that CalculateClick compares
        /// SelectedItem against to pick the calculator.
        /// </summary>
        private const string PrototypePath = "原型（Rankine）";
        private const string EngineeringPath = "D30重力式（Coulomb）";
        /// <summary>
        /// Order gives the input grid's rows: index i here matches DraftUnits[i] and
        /// NumericFields()[i]; row 8 is the water flag and row 9 the water level.
        /// </summary>
        private static readonly string[] DraftLabels = { "墙身重度", "填土重度", "填土内摩擦角", "墙背摩擦角", "填土坡面角", "基底摩擦系数", "地基承载力", "均布荷载", "计算水位", "水位高度" };
        /// <summary>
        /// Row 8 holds a yes/no hint rather than a unit, since the water flag is read as a boolean.
        /// </summary>
        private static readonly string[] DraftUnits =
        {
            RetainingWallEngineeringDraftSettings.UnitWeightUnit, RetainingWallEngineeringDraftSettings.UnitWeightUnit,
            RetainingWallEngineeringDraftSettings.AngleUnit, RetainingWallEngineeringDraftSettings.AngleUnit, RetainingWallEngineeringDraftSettings.AngleUnit,
            RetainingWallEngineeringDraftSettings.RatioUnit, RetainingWallEngineeringDraftSettings.StressUnit, RetainingWallEngineeringDraftSettings.StressUnit,
            "是/否", RetainingWallEngineeringDraftSettings.LengthUnit
        };
        /// <summary>
        /// The one input row read as 是/否 rather than a number; NumericFields has null at this
        /// index, so loops skip it before touching a field.
        /// </summary>
        private const int WaterEnabledRow = 8;
        /// <summary>
        /// Session rows by index as ReadSession reads them: 0 combination, 1 value basis, 2 source
        /// id, 3 cohesion, 4 closed-scope confirmation, 5 no-seismic confirmation, 6 foundation
        /// kind.
        /// </summary>
        private static readonly string[] SessionLabels = { "荷载组合", "取值基础", "来源ID", "黏聚力c", "确认闭合适用域", "确认无地震", "地基类型" };
        private static readonly string[] SessionHints = { "I / II / III / 施工", "标准值 / 设计值", "工程参数来源", "kPa", "是 / 否", "是 / 否", "土质 / 岩石（可空）" };

        private readonly PluginSettings settings;
        /// <summary>
        /// Keeps a draft per wall type; the persist callback is handed to it for SaveDraft.
        /// </summary>
        private readonly RetainingWallCalculationDraftSession drafts;
        private readonly ComboBox wallType;
        private readonly NumericUpDown wallHeight;
        private readonly ComboBox path;
        private readonly DataGridView inputGrid;
        private readonly DataGridView sessionGrid;
        private readonly RetainingWallSectionPreview preview;
        private readonly Label status;
        private readonly TextBox results;
        private readonly TextBox book;
        /// <summary>
        /// Either "Gravity" or "Balanced"; changed only after the grid has been stored into the old
        /// type's draft.
        /// </summary>
        private string currentType;
        /// <summary>
        /// True while WallTypeChanged sets the combo back, so the event that raises is ignored.
        /// </summary>
        private bool switching;

        public RetainingWallCalculationDialog(PluginSettings settings, Action<PluginSettings> persist)
        {
            this.settings = settings ?? throw new ArgumentNullException("settings");
            drafts = new RetainingWallCalculationDraftSession(settings, persist);
            // Any other LastWallType, including null, falls back to Gravity.
            currentType = string.Equals(settings.LastWallType, "Balanced", StringComparison.OrdinalIgnoreCase) ? "Balanced" : "Gravity";

            Text = "挡墙计算工作台（未校核）";
            Font = new Font("Microsoft YaHei UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 780);
            MinimizeBox = false;
            ShowInTaskbar = false;

            Controls.Add(LabelAt("挡墙类型：", 16, 18, 72));
            wallType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(90, 14), Size = new Size(150, 25) };
            wallType.Items.AddRange(new object[] { "重力式挡土墙", "衡重式挡土墙" });
            // Combo index 0 is Gravity and 1 is Balanced; the same mapping is used when reverting
            // and when reading the new type.
            wallType.SelectedIndex = currentType == "Balanced" ? 1 : 0;
            Controls.Add(wallType);
            Controls.Add(LabelAt("墙高 H (m)：", 256, 18, 84));
            // SetHeight clamps to this 2–20 m range because NumericUpDown rejects a Value outside
            // Minimum and Maximum.
            wallHeight = new NumericUpDown { DecimalPlaces = 2, Increment = 0.1M, Minimum = 2M, Maximum = 20M, Location = new Point(342, 14), Size = new Size(90, 25) };
            SetHeight(settings.GetWallTargetHeight(currentType));
            Controls.Add(wallHeight);
            Controls.Add(LabelAt("计算路径：", 450, 18, 72));
            path = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(524, 14), Size = new Size(190, 25) };
            path.Items.AddRange(new object[] { PrototypePath, EngineeringPath });
            path.SelectedIndex = 0;
            Controls.Add(path);

            Controls.Add(LabelAt("工程输入（按墙型保存为草稿；值与来源均空 = RequiredMissing）", 16, 50, 560));
            inputGrid = Grid(new Point(16, 72), new Size(560, 318), "参数", "值", "单位", "来源");
            // Rows are added in DraftLabels order, so a row index doubles as the label, unit and
            // field index.
            for (int i = 0; i < DraftLabels.Length; i++) inputGrid.Rows.Add(DraftLabels[i], string.Empty, DraftUnits[i], string.Empty);
            Controls.Add(inputGrid);
            Controls.Add(LabelAt("D30 会话输入（仅D30路径使用，不保存）", 16, 398, 400));
            sessionGrid = Grid(new Point(16, 420), new Size(560, 232), "参数", "值", "说明");
            for (int i = 0; i < SessionLabels.Length; i++) sessionGrid.Rows.Add(SessionLabels[i], string.Empty, SessionHints[i]);
            Controls.Add(sessionGrid);

            preview = new RetainingWallSectionPreview { Location = new Point(592, 50), Size = new Size(330, 250) };
            Controls.Add(preview);
            Controls.Add(new RetainingWallSymbolPreview { Location = new Point(932, 50), Size = new Size(232, 120) });
            results = Output(new Point(592, 310), new Size(572, 170));
            Controls.Add(results);
            book = Output(new Point(592, 488), new Size(572, 236));
            Controls.Add(book);

            status = new Label { Location = new Point(16, 664), Size = new Size(560, 60), ForeColor = Color.FromArgb(180, 55, 25), Text = "填写工程输入后点击“计算”。" };
            Controls.Add(status);
            Button calculate = new Button { Location = new Point(592, 736), Size = new Size(96, 32), Text = "计算" };
            calculate.Click += CalculateClick;
            Controls.Add(calculate);
            Button save = new Button { Location = new Point(700, 736), Size = new Size(110, 32), Text = "保存草稿" };
            save.Click += SaveDraftClick;
            Controls.Add(save);
            Button close = new Button { Location = new Point(1068, 736), Size = new Size(96, 32), Text = "关闭" };
            close.Click += (sender, args) => Close();
            Controls.Add(close);
            // CancelButton lets Esc close the form.
            CancelButton = close;

            // Filling the draft, height and preview before the handlers below are attached keeps
            // this first load from clearing results or running WallTypeChanged.
            LoadDraft();
            UpdatePreview();
            wallType.SelectedIndexChanged += WallTypeChanged;
            // A new height rebuilds the section, since geometry comes from the rows bracketing the
            // height.
            wallHeight.ValueChanged += (sender, args) => { UpdatePreview(); ClearResults(); };
            path.SelectedIndexChanged += (sender, args) => ClearResults();
            inputGrid.CellValueChanged += (sender, args) => ClearResults();
            sessionGrid.CellValueChanged += (sender, args) => ClearResults();
        }

        /// <summary>Results of earlier inputs are not left on show once an input changes.</summary>
        private void ClearResults()
        {
            results.Text = book.Text = string.Empty;
        }

        private void WallTypeChanged(object sender, EventArgs e)
        {
            // Skips the event raised by the revert below.
            if (switching) return;
            try
            {
                // Saves the old type's edits first; a bad row throws here and the type does not
                // change, so no edits are lost.
                drafts.ReplaceDraft(currentType, ReadDraft());
            }
            catch (ArgumentException exception)
            {
                // Setting SelectedIndex raises SelectedIndexChanged at once; the flag makes that
                // nested call return, leaving currentType and the grid untouched.
                switching = true;
                wallType.SelectedIndex = currentType == "Balanced" ? 1 : 0;
                switching = false;
                status.Text = "工程输入有误，未切换墙型：" + exception.Message;
                return;
            }
            // currentType is set first because SetHeight, LoadDraft and UpdatePreview all read it.
            currentType = wallType.SelectedIndex == 1 ? "Balanced" : "Gravity";
            SetHeight(settings.GetWallTargetHeight(currentType));
            LoadDraft();
            UpdatePreview();
            ClearResults();
            status.Text = "已切换墙型；工程输入为该墙型的草稿。";
        }

        private void CalculateClick(object sender, EventArgs e)
        {
            // Cleared first so that any early return below leaves no earlier results on show.
            ClearResults();
            // On null, UpdatePreview has already written the geometry error to the status label.
            RetainingWallGeometrySnapshot geometry = UpdatePreview();
            if (geometry == null) return;
            RetainingWallEngineeringDraftSettings draft;
            try
            {
                draft = ReadDraft();
                // The draft is stored in the session before calculating, so it keeps these inputs
                // even if the calculation then fails.
                drafts.ReplaceDraft(currentType, draft);
            }
            catch (ArgumentException exception)
            {
                status.Text = "工程输入有误：" + exception.Message;
                return;
            }
            List<string> missing;
            // Missing rows are only reported; no default is substituted.
            RetainingWallCalculationInput input = BuildInput(draft, out missing);
            if (input == null)
            {
                status.Text = "缺少必填工程输入：" + string.Join("、", missing.ToArray()) + "（RequiredMissing）。不以默认值代替，未计算。";
                return;
            }
            RetainingWallCalculationResult result;
            try
            {
                // ReadSession runs only on the D30 path and sits inside the try, so its
                // ArgumentException for a bad combination or foundation kind lands in the handler
                // below.
                result = (string)path.SelectedItem == EngineeringPath
                    ? new GravityWallEngineeringCalculator().Calculate(geometry, input, ReadSession(draft))
                    : new RetainingWallPrototypeCalculator().Calculate(geometry, input);
            }
            catch (ArgumentException exception)
            {
                status.Text = "输入不可用于计算：" + exception.Message;
                return;
            }
            catch (InvalidOperationException exception)
            {
                status.Text = "计算失败：" + exception.Message;
                return;
            }
            StringBuilder lines = new StringBuilder();
            // Values use the invariant culture with up to four decimals, e.g. 1.23456 shows as
            // 1.2346 and 2 as 2; a null value shows as —, followed by the unit and state in
            // brackets.
            foreach (RetainingWallCalculationResultItem item in result.Items)
                lines.Append(item.Name).Append(" = ")
                    .Append(item.Value.HasValue ? item.Value.Value.ToString("0.####", CultureInfo.InvariantCulture) : "—")
                    .Append(' ').Append(item.Unit).Append("  [").Append(item.State).Append("]\r\n");
            results.Text = lines.ToString();
            StringBuilder text = new StringBuilder();
            // Flattens the calculation book tree depth-first, starting at the root with no indent.
            AppendNode(text, result.Book.Root, string.Empty);
            book.Text = text.ToString();
            status.Text = "计算完成（" + path.SelectedItem + "）。" + result.Notice;
        }

        /// <summary>
        /// Saves even an incomplete draft; missing rows stay RequiredMissing in it.
        /// </summary>
        private void SaveDraftClick(object sender, EventArgs e)
        {
            try
            {
                RetainingWallEngineeringDraftSettings draft = ReadDraft();
                List<string> missing;
                RetainingWallCalculationInput input = BuildInput(draft, out missing);
                // LegacyPrototypeInput is set only when every required row is present, otherwise
                // left as it already was on the draft object.
                if (input != null) draft.LegacyPrototypeInput = input;
                // IOException from saving is caught below, so a write error is reported instead of
                // closing the form.
                drafts.SaveDraft(currentType, draft);
                status.Text = "已保存" + wallType.SelectedItem + "的工程输入草稿。";
            }
            catch (ArgumentException exception)
            {
                status.Text = "草稿未保存：" + exception.Message;
            }
            catch (System.IO.IOException exception)
            {
                status.Text = "草稿未保存：" + exception.Message;
            }
        }

        /// <summary>
        /// Prepares the current type's standard rows, picks the low and high rows around the height
        /// and gives BuildAtlas both anchors with the target height; returns the snapshot or null.
        /// Only ArgumentException and InvalidOperationException are caught; other exceptions
        /// propagate.
        /// </summary>
        private RetainingWallGeometrySnapshot UpdatePreview()
        {
            try
            {
                RetainingWallType type = currentType == "Balanced" ? RetainingWallType.Balanced : RetainingWallType.Gravity;
                double height = decimal.ToDouble(wallHeight.Value);
                List<RetainingWallStandardRowSettings> rows = RetainingWallStandardTable.Prepare(settings.GetWallRows(currentType), type == RetainingWallType.Balanced);
                RetainingWallStandardTable.SelectBracket(rows, height, out RetainingWallStandardRowSettings low, out RetainingWallStandardRowSettings high);
                RetainingWallSection section = new RetainingWallsSectionBuilder().BuildAtlas(type,
                    new RetainingWallAnchor(low.Height, RetainingWallCommand.AtlasDimensions(low, type)),
                    new RetainingWallAnchor(high.Height, RetainingWallCommand.AtlasDimensions(high, type)), height);
                RetainingWallGeometrySnapshot geometry = new RetainingWallGeometrySnapshot(section);
                preview.SetGeometry(geometry);
                return geometry;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException)
            {
                // The preview shows the message instead of an outdated section.
                preview.SetFailure(exception.Message);
                status.Text = "墙体几何无效：" + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes the current type's draft into the grid: a provided value and its source, or two
        /// empty cells, which ReadRow reads back as RequiredMissing.
        /// </summary>
        private void LoadDraft()
        {
            RetainingWallEngineeringDraftSettings draft = drafts.GetDraft(currentType);
            WallEngineeringNumericDraftField[] fields = NumericFields(draft);
            for (int i = 0; i < fields.Length; i++)
            {
                // Index 8 is null in NumericFields and is written separately as 是/否 below.
                if (i == WaterEnabledRow) continue;
                bool provided = fields[i].Availability == WallEngineeringDraftAvailability.Provided;
                // The "R" format round-trips the double, so reading the row back gives the same
                // value, e.g. 0.1 stays 0.1.
                SetRow(i, provided ? fields[i].Value.Value.ToString("R", CultureInfo.InvariantCulture) : string.Empty, provided ? fields[i].SourceId : string.Empty);
            }
            bool water = draft.WaterEnabled.Availability == WallEngineeringDraftAvailability.Provided;
            SetRow(WaterEnabledRow, water ? (draft.WaterEnabled.Value.Value ? "是" : "否") : string.Empty, water ? draft.WaterEnabled.SourceId : string.Empty);
        }

        private void SetRow(int row, string value, string source)
        {
            // Column 1 holds the value and column 3 the source; columns 0 and 2 are read-only.
            inputGrid.Rows[row].Cells[1].Value = value;
            inputGrid.Rows[row].Cells[3].Value = source;
        }

        /// <summary>The grid's values as a draft of the current wall type; throws ArgumentException naming a bad row.</summary>
        private RetainingWallEngineeringDraftSettings ReadDraft()
        {
            // Fills the draft taken from the session row by row; the first bad row throws and
            // later rows are not read.
            RetainingWallEngineeringDraftSettings draft = drafts.GetDraft(currentType);
            draft.WallUnitWeight = ReadNumber(0);
            draft.FillUnitWeight = ReadNumber(1);
            draft.FillFrictionAngleDegrees = ReadNumber(2);
            draft.WallBackFrictionAngleDegrees = ReadNumber(3);
            draft.BackfillSlopeAngleDegrees = ReadNumber(4);
            draft.BaseFrictionCoefficient = ReadNumber(5);
            draft.FoundationBearingCapacity = ReadNumber(6);
            draft.UniformSurcharge = ReadNumber(7);
            string water, source;
            // An empty water row is RequiredMissing; a filled one must pass Flag, so 是, 否, true or
            // false.
            if (!ReadRow(WaterEnabledRow, out water, out source)) draft.WaterEnabled = WallEngineeringBooleanDraftField.RequiredMissing();
            else
            {
                bool? flag = Flag(water);
                if (!flag.HasValue) throw new ArgumentException(DraftLabels[WaterEnabledRow] + "：请填写“是”或“否”。");
                draft.WaterEnabled = WallEngineeringBooleanDraftField.Provided(flag.Value, source);
            }
            // Read even when water is 否; BuildInput then ignores it.
            draft.WaterLevel = ReadNumber(9);
            draft.Validate();
            return draft;
        }

        private WallEngineeringNumericDraftField ReadNumber(int row)
        {
            string value, source;
            if (!ReadRow(row, out value, out source)) return WallEngineeringNumericDraftField.RequiredMissing(DraftUnits[row]);
            double number;
            // Invariant Float parsing takes 1.5 or 1.5e2 but not 1,5; "NaN" and "Infinity" do
            // parse, hence the explicit checks.
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number))
                throw new ArgumentException(DraftLabels[row] + "：“" + value + "”不是有效数值。");
            return WallEngineeringNumericDraftField.Provided(number, DraftUnits[row], source);
        }

        /// <summary>False when both value and source are empty; a value without a source (or the reverse) is an error.</summary>
        private bool ReadRow(int row, out string value, out string source)
        {
            // Convert.ToString turns a null cell into an empty string, so a never-edited cell
            // trims to "".
            value = Convert.ToString(inputGrid.Rows[row].Cells[1].Value, CultureInfo.InvariantCulture).Trim();
            source = Convert.ToString(inputGrid.Rows[row].Cells[3].Value, CultureInfo.InvariantCulture).Trim();
            // Both empty means RequiredMissing; e.g. value 18 with an empty source throws below
            // instead.
            if (value.Length == 0 && source.Length == 0) return false;
            if (value.Length == 0) throw new ArgumentException(DraftLabels[row] + "：填写了来源但没有值。");
            if (source.Length == 0) throw new ArgumentException(DraftLabels[row] + "：请填写该值的来源。");
            return true;
        }

        /// <summary>The calculation input of a draft whose required fields are all provided, otherwise null with the missing rows.</summary>
        private static RetainingWallCalculationInput BuildInput(RetainingWallEngineeringDraftSettings draft, out List<string> missing)
        {
            // Every numeric row without a provided value is listed; the water row is listed when
            // not given; the water level is required only when water is 是. E.g. water 否 with an
            // empty level gives no entry and WaterLevel 0.
            missing = new List<string>();
            WallEngineeringNumericDraftField[] fields = NumericFields(draft);
            bool waterGiven = draft.WaterEnabled.Availability == WallEngineeringDraftAvailability.Provided;
            // False when water is not given, but the label is then in missing and null is returned
            // anyway.
            bool water = waterGiven && draft.WaterEnabled.Value.Value;
            for (int i = 0; i < fields.Length; i++)
            {
                if (i == WaterEnabledRow) { if (!waterGiven) missing.Add(DraftLabels[i]); continue; }
                if (i == 9 && !water) continue;
                if (fields[i].Availability != WallEngineeringDraftAvailability.Provided) missing.Add(DraftLabels[i]);
            }
            if (missing.Count != 0) return null;
            // Each .Value.Value here is reached only after the loop confirmed the field Provided.
            return new RetainingWallCalculationInput
            {
                WallUnitWeight = draft.WallUnitWeight.Value.Value,
                FillUnitWeight = draft.FillUnitWeight.Value.Value,
                FillFrictionAngleDegrees = draft.FillFrictionAngleDegrees.Value.Value,
                WallBackFrictionAngleDegrees = draft.WallBackFrictionAngleDegrees.Value.Value,
                BackfillSlopeAngleDegrees = draft.BackfillSlopeAngleDegrees.Value.Value,
                BaseFrictionCoefficient = draft.BaseFrictionCoefficient.Value.Value,
                FoundationBearingCapacity = draft.FoundationBearingCapacity.Value.Value,
                UniformSurcharge = draft.UniformSurcharge.Value.Value,
                WaterEnabled = water,
                WaterLevel = water ? draft.WaterLevel.Value.Value : 0d
            };
        }

        /// <summary>
        /// The session inputs of the D30 path. Empty confirmations stay unconfirmed and an empty basis or cohesion stays
        /// unknown, so the calculator's own gate reports them; a given foundation kind takes the draft's bearing capacity
        /// and its source as the project-approved value.
        /// </summary>
        private GravityWallCalculationSessionInput ReadSession(RetainingWallEngineeringDraftSettings draft)
        {
            // The combination must match one of I, II, III or 施工 exactly; Array.IndexOf uses
            // case-sensitive equality, so "i" or "ii" is rejected.
            string combination = SessionValue(0), basis = SessionValue(1), foundation = SessionValue(6);
            int index = Array.IndexOf(new[] { "I", "II", "III", "施工" }, combination);
            if (index < 0) throw new ArgumentException("荷载组合：请填写 I、II、III 或 施工。");
            // Parallel to the text array above, so the matched index picks the kind.
            D30CombinationKind kind = new[] { D30CombinationKind.I, D30CombinationKind.II, D30CombinationKind.III, D30CombinationKind.Construction }[index];
            // Any other text, empty included, becomes Unknown and is left for the calculator to
            // report.
            D30ValueBasis valueBasis = basis == "标准值" ? D30ValueBasis.Standard : basis == "设计值" ? D30ValueBasis.Design : D30ValueBasis.Unknown;
            double cohesion;
            // TryParse leaves 0 on failure, so an empty or bad cohesion is set to NaN explicitly
            // rather than passed on as zero.
            if (!double.TryParse(SessionValue(3), NumberStyles.Float, CultureInfo.InvariantCulture, out cohesion)) cohesion = double.NaN;
            // Comparing with true treats both an empty cell (null) and 否 as unconfirmed.
            bool closedScope = Flag(SessionValue(4)) == true, noSeismic = Flag(SessionValue(5)) == true;
            // With no foundation kind the bearing capacity is not passed on.
            if (foundation.Length == 0)
                return new GravityWallCalculationSessionInput(cohesion, kind, valueBasis, SessionValue(2), closedScope, noSeismic);
            D30FoundationKind foundationKind = foundation == "土质" ? D30FoundationKind.SoilOrMasonry : foundation == "岩石" ? D30FoundationKind.Rock : D30FoundationKind.Unknown;
            if (foundationKind == D30FoundationKind.Unknown) throw new ArgumentException("地基类型：请填写“土质”或“岩石”，或留空。");
            // This runs only after BuildInput succeeded, so the bearing-capacity field is provided
            // and .Value.Value holds.
            return new GravityWallCalculationSessionInput(cohesion, kind, valueBasis, SessionValue(2), closedScope, noSeismic,
                foundationKind, new D30Stress(draft.FoundationBearingCapacity.Value.Value), draft.FoundationBearingCapacity.SourceId);
        }

        private string SessionValue(int row)
        {
            // A null cell reads as an empty string, as in ReadRow.
            return Convert.ToString(sessionGrid.Rows[row].Cells[1].Value, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Same order as DraftLabels; null at index 8 stands in for the water flag, so callers must
        /// skip that index.
        /// </summary>
        private static WallEngineeringNumericDraftField[] NumericFields(RetainingWallEngineeringDraftSettings draft)
        {
            return new[]
            {
                draft.WallUnitWeight, draft.FillUnitWeight, draft.FillFrictionAngleDegrees, draft.WallBackFrictionAngleDegrees,
                draft.BackfillSlopeAngleDegrees, draft.BaseFrictionCoefficient, draft.FoundationBearingCapacity, draft.UniformSurcharge,
                null, draft.WaterLevel
            };
        }

        /// <summary>
        /// Accepts 是 and 否 exactly and true or false in any case; anything else, empty included,
        /// gives null.
        /// </summary>
        private static bool? Flag(string value)
        {
            if (value == "是" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (value == "否" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        /// <summary>
        /// Each level of recursion adds two spaces, and a node's lines sit two spaces past its
        /// title, e.g. a child's title begins "  ■ " and its lines begin with four spaces.
        /// </summary>
        private static void AppendNode(StringBuilder text, WallCalculationBookNode node, string indent)
        {
            text.Append(indent).Append("■ ").Append(node.Title).Append("\r\n");
            foreach (string line in node.Lines) text.Append(indent).Append("  ").Append(line).Append("\r\n");
            foreach (WallCalculationBookNode child in node.Children) AppendNode(text, child, indent + "  ");
        }

        private void SetHeight(double value)
        {
            // Clamped first, e.g. a stored 25 becomes 20 and 1.5 becomes 2, since assigning
            // outside the range throws.
            decimal height = (decimal)Math.Max(2.0, Math.Min(20.0, value));
            wallHeight.Value = height;
        }

        private static DataGridView Grid(Point location, Size size, params string[] headers)
        {
            // Users can neither add nor remove rows, so the fixed rows stay aligned with the label
            // arrays.
            DataGridView grid = new DataGridView
            {
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Location = location, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, Size = size
            };
            // Sorting is disabled because the code reads rows by index; a sorted grid would map
            // values to the wrong labels.
            foreach (string header in headers)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Column 0 (label) and column 2 (unit or hint) are read-only, so only values and
            // sources in the input grid, and only values in the session grid, can be edited.
            grid.Columns[0].ReadOnly = true;
            grid.Columns[2].ReadOnly = true;
            return grid;
        }

        private static TextBox Output(Point location, Size size)
        {
            // Read-only and unwrapped with both scroll bars, so long result and book lines keep
            // their layout.
            return new TextBox { Location = location, Size = size, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        }

        private static Label LabelAt(string text, int x, int y, int width)
        {
            return new Label { AutoSize = false, Location = new Point(x, y), Size = new Size(width, 20), Text = text };
        }
    }
}
