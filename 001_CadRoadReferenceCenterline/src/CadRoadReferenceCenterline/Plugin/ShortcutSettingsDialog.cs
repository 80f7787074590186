/*
 * A Windows Forms dialog for editing the shortcut assigned to each assignable command, with a
 * category combo that filters the grid. FillGrid first folds the current grid edits into the
 * shared settings through ReadBindings, then rebuilds the rows, so switching category keeps edits
 * made in other categories. Check, Export and SaveAndApply all work on the merged list from
 * ReadBindings. RestoreDefaults and Import clear the rows before replacing the settings list, so
 * old cell values are not merged back over the new bindings. Only SaveAndApply hands the editor
 * and settings to ShortcutCommands and closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using CadRoadReferenceCenterline.Commands;
using CadRoadReferenceCenterline.CoreSettings;

namespace CadRoadReferenceCenterline.Plugin
{
    internal sealed class ShortcutSettingsDialog : Form
    {
        /// <summary>
        /// This is the caller's object, and FillGrid writes merged bindings into it directly, so
        /// edits reach it before the user confirms.
        /// </summary>
        private readonly PluginSettings _settings;
        private readonly Editor _editor;
        private readonly DataGridView _grid = new DataGridView();
        private readonly ComboBox _category = new ComboBox();

        internal ShortcutSettingsDialog(PluginSettings settings, Editor editor)
        {
            _settings = settings;
            _editor = editor;
            Text = "筑衡云道路CAD整合插件 1.0 - 快捷键设置";
            Width = 900;
            Height = 560;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            _category.DropDownStyle = ComboBoxStyle.DropDownList;
            _category.Items.AddRange(UserCommandCatalog.Categories);
            _category.SelectedIndex = 0;
            _category.Dock = DockStyle.Top;
            _category.SelectedIndexChanged += (_, __) => FillGrid();
            _grid.Dock = DockStyle.Fill;
            _grid.AllowUserToAddRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // Cells never enter edit mode by themselves; editing starts only through
            // GridCellDoubleClick.
            _grid.EditMode = DataGridViewEditMode.EditProgrammatically;
            _grid.Columns.Add("name", "功能名称");
            // The index is kept so the command column can be made read-only without a second
            // lookup by name.
            int commandIndex = _grid.Columns.Add("command", "命令名称");
            _grid.Columns["name"].ReadOnly = true;
            _grid.Columns[commandIndex].ReadOnly = true;
            _grid.Columns.Add("shortcut", "快捷命令");
            _grid.Columns.Add("description", "功能说明");
            _grid.Columns["description"].ReadOnly = true;
            // Double-clicking is the only way to change a shortcut, because the other three
            // columns are read-only.
            _grid.CellDoubleClick += GridCellDoubleClick;
            // With right-to-left flow, the first button added is the rightmost one: Cancel ends up
            // on the right and Check on the left.
            FlowLayoutPanel buttons = new FlowLayoutPanel()
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                FlowDirection = FlowDirection.RightToLeft
            };
            Add(buttons, "取消", delegate { DialogResult = DialogResult.Cancel; Close(); });
            Add(buttons, "确定", SaveAndApply);
            Add(buttons, "恢复默认", RestoreDefaults);
            Add(buttons, "导入", Import);
            Add(buttons, "导出", Export);
            Add(buttons, "检查", Check);
            // Docking is laid out in reverse order of addition, so the buttons panel and the combo
            // claim the bottom and top edges first and the grid fills what remains.
            Controls.Add(_grid);
            Controls.Add(_category);
            Controls.Add(buttons);
            // Filling the grid here produces the first rows and also writes a full binding list
            // into the settings.
            FillGrid();
        }

        private void Add(FlowLayoutPanel panel, string text, EventHandler action)
        {
            Button button = new Button() { Text = text, Width = 82 };
            button.Click += action;
            panel.Controls.Add(button);
        }

        private void GridCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A row or column index below zero means a header was clicked, and only the shortcut
            // column is editable.
            if (e.RowIndex < 0 || e.ColumnIndex < 0
                || _grid.Columns[e.ColumnIndex].Name != "shortcut")
            {
                return;
            }
            _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            _grid.Focus();
            // Passing true selects the existing text, so typing replaces the old shortcut.
            if (_grid.BeginEdit(true) && _grid.EditingControl != null)
            {
                _grid.EditingControl.Focus();
            }
        }

        private void FillGrid()
        {
            // The entry 全部命令 shows every assignable command; any other entry matches a command's
            // Category exactly.
            string group = Convert.ToString(_category.SelectedItem);
            // The bindings must be read before the rows are cleared, or edits in the visible rows
            // would be lost.
            List<ShortcutBinding> bindings = ReadBindings();
            _settings.ShortcutBindings = bindings;
            _grid.Rows.Clear();
            foreach (UserCommandDefinition item
                in UserCommandCatalog.Assignable.Where(x => group == "全部命令" || x.Category == group))
            {
                // Lookup ignores case, so a stored "rdarea" still fills the RDAREA row.
                ShortcutBinding binding = bindings.FirstOrDefault(x =>
                    string.Equals(x.CommandName, item.CommandName, StringComparison.OrdinalIgnoreCase));
                _grid.Rows.Add(item.DisplayName, item.CommandName,
                    binding == null ? string.Empty : binding.Shortcut, item.Description);
            }
        }

        private List<ShortcutBinding> ReadBindings()
        {
            // Existing bindings are keyed by PluginSettings.NormalizeCommand of their names.
            // ToDictionary throws if two names produce the same key.
            Dictionary<string, ShortcutBinding> map = _settings.ShortcutBindings == null
                ? new Dictionary<string, ShortcutBinding>(StringComparer.OrdinalIgnoreCase)
                : _settings.ShortcutBindings.ToDictionary(
                    x => PluginSettings.NormalizeCommand(x.CommandName),
                    x => new ShortcutBinding(x.CommandName, x.Shortcut),
                    StringComparer.OrdinalIgnoreCase);
            // Each visible row replaces the settings entry for its command, while commands hidden
            // by the category filter keep their settings value. The row key is the raw cell text,
            // not a normalized one.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                string command = Convert.ToString(row.Cells["command"].Value);
                map[command] = new ShortcutBinding(
                    command, Convert.ToString(row.Cells["shortcut"].Value));
            }
            // The output has one binding per assignable command, in catalog order, and bindings
            // for commands outside the catalog are dropped. For example, if the settings hold
            // RDAREA→RA and the RDAREA row now reads AR, the result has RDAREA→AR, and any command
            // without a match gets an empty shortcut.
            return UserCommandCatalog.Assignable
                .Select(x => map.ContainsKey(x.CommandName)
                    ? map[x.CommandName]
                    : new ShortcutBinding(x.CommandName, string.Empty))
                .ToList();
        }

        /// <summary>
        /// The show flag only controls the message box; the result is still returned. The Check
        /// button ignores it.
        /// </summary>
        private bool CheckCore(bool show)
        {
            ShortcutApplyResult result = ShortcutCommands.Check(ReadBindings());
            string message = result.Succeeded
                ? "检查完成：\n" + result.Message
                : "检查失败：\n" + result.Message;
            if (show)
            {
                MessageBox.Show(message, Text, MessageBoxButtons.OK,
                    result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            return result.Succeeded;
        }

        private void Check(object sender, EventArgs e)
        {
            CheckCore(true);
        }

        private void RestoreDefaults(object sender, EventArgs e)
        {
            if (MessageBox.Show("恢复默认快捷命令会覆盖当前窗口中的修改，是否继续？",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // Clearing first stops FillGrid's ReadBindings from putting the current cells back
            // over the defaults.
            _grid.Rows.Clear();
            // Only these five commands get a default. FillGrid then gives every other assignable
            // command an empty shortcut.
            _settings.ShortcutBindings = new List<ShortcutBinding>
            {
                new ShortcutBinding("RDCENTERLINE", "RDC"),
                new ShortcutBinding("RDMERGECURVES", "RMC"),
                new ShortcutBinding("RDAREA", "RA"),
                new ShortcutBinding("RDBATCHPLOT", "RBP"),
                new ShortcutBinding("RDWALL", "RW")
            };
            FillGrid();
        }

        private void SaveAndApply(object sender, EventArgs e)
        {
            // The dialog stays open on failure, so the user can correct the shortcuts and try
            // again.
            ShortcutApplyResult result = ShortcutCommands.SaveAndApply(_editor, _settings, ReadBindings());
            MessageBox.Show(result.Message, Text, MessageBoxButtons.OK,
                result.Succeeded ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (!result.Succeeded)
            {
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Export(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "快捷键配置 (*.json)|*.json";
                dialog.FileName = "CAD整合插件快捷键.json";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // File.Create replaces an existing file at the chosen path.
                    using (System.IO.Stream stream = System.IO.File.Create(dialog.FileName))
                    {
                        // The export holds the full merged list, not just the category on screen.
                        new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                            typeof(ShortcutExportFile)).WriteObject(
                            stream, new ShortcutExportFile() { Bindings = ReadBindings() });
                    }
                }
                catch (Exception exception)
                {
                    MessageBox.Show("导出失败：" + exception.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void Import(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "快捷键配置 (*.json)|*.json";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    ShortcutExportFile file;
                    using (System.IO.Stream stream = System.IO.File.OpenRead(dialog.FileName))
                    {
                        file = new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                            typeof(ShortcutExportFile)).ReadObject(stream) as ShortcutExportFile;
                    }
                    // Both a file that does not read as ShortcutExportFile and one with no
                    // Bindings list are rejected, through the same catch as other errors.
                    if (file == null || file.Bindings == null)
                    {
                        throw new System.IO.InvalidDataException("快捷键导入文件无效。");
                    }
                    // The bindings are validated before the grid or settings change, so a rejected
                    // file leaves the current edits as they were.
                    ShortcutApplyResult result = ShortcutCommands.Check(file.Bindings);
                    if (!result.Succeeded)
                    {
                        throw new System.IO.InvalidDataException(result.Message);
                    }
                    _grid.Rows.Clear();
                    _settings.ShortcutBindings = file.Bindings;
                    FillGrid();
                    // The imported bindings sit only in the settings object until OK runs
                    // SaveAndApply.
                    MessageBox.Show("导入成功，尚未保存。\n" + result.Message, Text);
                }
                catch (Exception exception)
                {
                    MessageBox.Show("导入失败：" + exception.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
