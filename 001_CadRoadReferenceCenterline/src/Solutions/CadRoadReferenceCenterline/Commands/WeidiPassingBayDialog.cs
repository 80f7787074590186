using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using CadRoadReferenceCenterline.Algorithms;

namespace CadRoadReferenceCenterline.Plugin
{
    /// <summary>纬地宽度文件增加错车道：选择 WID（及 STA）、录入错车道、预检、确认警告后修改文件。</summary>
    internal sealed class WeidiPassingBayDialog : Form
    {
        private const string LeftSide = "左侧";
        private const string RightSide = "右侧";
        /// <summary>
        /// The order must match the request constructor, so start, end, entry, exit and width land
        /// in values[0] to values[4]. The names must also match the grid column names added below.
        /// </summary>
        private static readonly string[] NumberColumns = { "start", "end", "entry", "exit", "width" };

        private readonly TextBox _widPath = new TextBox() { Name = "widPath", Dock = DockStyle.Fill };
        private readonly CheckBox _modifySta = new CheckBox() { Name = "modifySta", Text = "同时修改纬地桩号文件（*.sta）", AutoSize = true };
        private readonly TextBox _staPath = new TextBox() { Name = "staPath", Dock = DockStyle.Fill };
        private readonly DataGridView _grid = new DataGridView() { Name = "bays", Dock = DockStyle.Fill };
        private readonly TextBox _report = new TextBox() { Name = "report", Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private readonly CheckBox _approveWarnings = new CheckBox() { Name = "approveWarnings", Text = "已核对并确认宽度渐变重叠警告", AutoSize = true };
        /// <summary>
        /// Only a successful preview sets this, and any edit clears it. Apply refuses while it is
        /// null, so files are changed only with the requests from the last passing preview. The two
        /// fingerprints come from that same preview and go back to the modify call.
        /// </summary>
        private IList<WeidiPassingBayRequest> _previewRequests;
        private string _widFingerprint;
        private string _staFingerprint;

        internal WeidiPassingBayDialog()
        {
            Text = "筑衡云道路CAD整合插件 1.0 - 纬地宽度文件增加错车道";
            Width = 860;
            Height = 600;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;

            TableLayoutPanel files = new TableLayoutPanel() { Dock = DockStyle.Top, Height = 96, ColumnCount = 3 };
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            files.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            files.Controls.Add(new Label() { Text = "纬地宽度文件：", AutoSize = true }, 0, 0);
            files.Controls.Add(_widPath, 1, 0);
            files.Controls.Add(BrowseButton("浏览 WID...", _widPath, "纬地宽度文件 (*.wid)|*.wid"), 2, 0);
            files.Controls.Add(_modifySta, 1, 1);
            files.Controls.Add(new Label() { Text = "纬地桩号文件：", AutoSize = true }, 0, 2);
            files.Controls.Add(_staPath, 1, 2);
            files.Controls.Add(BrowseButton("浏览 STA...", _staPath, "纬地桩号文件 (*.sta)|*.sta"), 2, 2);

            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            DataGridViewComboBoxColumn side = new DataGridViewComboBoxColumn() { Name = "side", HeaderText = "道路侧别" };
            side.Items.AddRange(LeftSide, RightSide);
            _grid.Columns.Add(side);
            _grid.Columns.Add("start", "全宽起点桩号");
            _grid.Columns.Add("end", "全宽终点桩号");
            _grid.Columns.Add("entry", "进入渐变长度");
            _grid.Columns.Add("exit", "退出渐变长度");
            _grid.Columns.Add("width", "增加宽度");
            // New rows start as 左侧, so the side cell holds a value before the user touches it.
            _grid.DefaultValuesNeeded += (_, e) => e.Row.Cells["side"].Value = LeftSide;

            // RightToLeft puts the first button added at the right: 关闭 rightmost, then 修改文件 and
            // 预览, with the checkbox leftmost.
            FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft };
            Add(buttons, "关闭", delegate { DialogResult = DialogResult.Cancel; Close(); });
            Add(buttons, "修改文件", Apply);
            Add(buttons, "预览", Preview);
            buttons.Controls.Add(_approveWarnings);

            // Docking runs in reverse add order. Buttons, report and files take their edges first,
            // then the grid fills the space left over, so the grid must stay first.
            Controls.Add(_grid);
            Controls.Add(files);
            Controls.Add(_report);
            Controls.Add(buttons);

            // Any change to the paths, the STA choice or the grid rows invalidates the preview, so
            // Apply asks for a new one. The warning checkbox is read at Apply time instead.
            _widPath.TextChanged += ClearPreview;
            _staPath.TextChanged += ClearPreview;
            _modifySta.CheckedChanged += ClearPreview;
            _grid.CellValueChanged += (_, __) => ClearPreview(null, EventArgs.Empty);
            _grid.RowsRemoved += (_, __) => ClearPreview(null, EventArgs.Empty);
        }

        private static void Add(FlowLayoutPanel panel, string text, EventHandler action)
        {
            Button button = new Button() { Text = text, Width = 82 };
            button.Click += action;
            panel.Controls.Add(button);
        }

        private static Button BrowseButton(string text, TextBox target, string filter)
        {
            Button button = new Button() { Text = text, Width = 86 };
            button.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog() { Filter = filter, CheckFileExists = true })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        target.Text = dialog.FileName;
                }
            };
            return button;
        }

        private void ClearPreview(object sender, EventArgs e)
        {
            _previewRequests = null;
            _widFingerprint = null;
            _staFingerprint = null;
        }

        private void Preview(object sender, EventArgs e)
        {
            // This clears first, so a preview that fails or throws leaves Apply blocked.
            ClearPreview(sender, e);
            List<WeidiPassingBayRequest> requests;
            string error;
            if (!TryReadRequests(out requests, out error))
            {
                _report.Text = "预检失败：" + error;
                return;
            }

            try
            {
                StringBuilder text = new StringBuilder();
                WeidiWidthVariationAnalysisResult analysis;
                if (_modifySta.Checked)
                {
                    WeidiPassingBayFileSetPreflightResult result =
                        WeidiPassingBayFileService.PreviewExistingFiles(_widPath.Text, _staPath.Text, requests);
                    if (!result.Success)
                    {
                        _report.Text = "预检失败：" + result.Diagnostic + "\r\n文件未修改。";
                        return;
                    }
                    _widFingerprint = result.WidFingerprint;
                    _staFingerprint = result.StaFingerprint;
                    analysis = result.WidAnalysis;
                    text.Append("STA 修改后共 ").Append(result.StaTransform.StationCount).Append(" 个桩号。\r\n");
                }
                else
                {
                    WeidiPassingBayFilePreflightResult result =
                        WeidiPassingBayFileService.PreviewExistingFile(_widPath.Text, requests);
                    if (!result.Success)
                    {
                        _report.Text = "预检失败：" + result.Diagnostic + "\r\n文件未修改。";
                        return;
                    }
                    _widFingerprint = result.SourceFingerprint;
                    analysis = result.Analysis;
                }

                // The WID summary is inserted at the front so that it comes before the STA count
                // appended above.
                text.Insert(0, "预检通过：WID 修改后共 " + analysis.Transform.OutputSegmentCount + " 个宽度区间，错车道范围 "
                    + Number(analysis.Transform.EnvelopeStartStation) + " ~ " + Number(analysis.Transform.EnvelopeEndStation) + "。\r\n");
                // Warnings do not fail the preview. Whether the checkbox is ticked is passed to
                // the modify call.
                if (analysis.Warnings.Count > 0)
                    text.Append("警告 ").Append(analysis.Warnings.Count).Append(" 条（勾选确认后才能修改）：\r\n");
                foreach (WeidiWidthVariationWarning warning in analysis.Warnings)
                {
                    text.Append("第 ").Append(warning.RowNumber).Append(" 行（")
                        .Append(warning.Side == WeidiRoadSide.Left ? LeftSide : RightSide).Append("）与已有宽度")
                        .Append(warning.Kind == WeidiWidthVariationKind.Widening ? "加宽" : "收窄").Append("渐变 ")
                        .Append(Number(warning.VariationStartStation)).Append(" ~ ").Append(Number(warning.VariationEndStation))
                        .Append("（").Append(Number(warning.OriginalStartWidth)).Append(" → ").Append(Number(warning.OriginalEndWidth))
                        .Append("）在 ").Append(Number(warning.OverlapStartStation)).Append(" ~ ")
                        .Append(Number(warning.OverlapEndStation)).Append(" 重叠。\r\n");
                }
                _report.Text = text.ToString();
                // This is stored last, because reaching here means every check passed, and a
                // non-null value is what unlocks Apply.
                _previewRequests = requests;
            }
            catch (Exception exception)
            {
                _report.Text = "预检失败：" + exception.Message + "\r\n文件未修改。";
            }
        }

        private void Apply(object sender, EventArgs e)
        {
            if (_previewRequests == null)
            {
                _report.Text = "请先预览，预检通过后再修改文件。";
                return;
            }

            try
            {
                if (_modifySta.Checked)
                {
                    WeidiPassingBayFileSetResult result = WeidiPassingBayFileService.ModifyExistingFiles(
                        _widPath.Text, _staPath.Text, _previewRequests, _widFingerprint, _staFingerprint, _approveWarnings.Checked);
                    _report.Text = result.Success
                        ? "修改完成。\r\nWID 备份：" + result.WidBackupPath + "\r\nSTA 备份：" + result.StaBackupPath
                        : "修改失败：" + result.Diagnostic;
                }
                else
                {
                    WeidiPassingBayFileResult result = WeidiPassingBayFileService.ModifyExistingFile(
                        _widPath.Text, _previewRequests, _widFingerprint, _approveWarnings.Checked);
                    _report.Text = result.Success
                        ? "修改完成。\r\nWID 备份：" + result.BackupPath
                        : "修改失败：" + result.Diagnostic;
                }
            }
            catch (Exception exception)
            {
                _report.Text = "修改失败：" + exception.Message;
            }
            // The preview is cleared after success, failure or an exception alike, so each
            // modification needs its own preview.
            ClearPreview(sender, e);
        }

        private bool TryReadRequests(out List<WeidiPassingBayRequest> requests, out string error)
        {
            requests = new List<WeidiPassingBayRequest>();
            error = string.Empty;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                // Skips the grid's empty new-row placeholder.
                if (row.IsNewRow)
                    continue;
                double[] values = new double[NumberColumns.Length];
                for (int index = 0; index < NumberColumns.Length; index++)
                {
                    // With the invariant culture and Float style, '.' is the only decimal
                    // separator and thousands separators are rejected, so "1,5" fails. An empty
                    // cell converts to an empty string and fails too. Only the first bad cell is
                    // reported, with a 1-based row number.
                    if (!double.TryParse(Convert.ToString(row.Cells[NumberColumns[index]].Value), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out values[index]))
                    {
                        error = "第 " + (row.Index + 1) + " 行“" + _grid.Columns[NumberColumns[index]].HeaderText + "”必须是数字。";
                        return false;
                    }
                }
                // Any side value other than 右侧, including an empty one, gives Left.
                WeidiRoadSide side = Convert.ToString(row.Cells["side"].Value) == RightSide
                    ? WeidiRoadSide.Right
                    : WeidiRoadSide.Left;
                requests.Add(new WeidiPassingBayRequest(side, values[0], values[1], values[2], values[3], values[4]));
            }
            return true;
        }

        private static string Number(double value)
        {
            // Three decimals with the invariant culture, so 1234.5 shows as 1234.500.
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
