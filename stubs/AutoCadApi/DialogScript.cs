// Part of the AutoCAD stand-in host: lets a script answer a window the way a person would. While a window is
// open, script lines that start with '>' act on it, in order, before the window is closed or left to a person
// (an action whose control the newest window lacks is left for the window below it):
//   >cell <row> <column> <text>   types <text> into the cell of <column> (header text, line breaks read as spaces)
//                                 in the first grid row that shows <row> in one of its cells or, when none does,
//                                 in row number <row> (0 = first row, the new row included); a drop-down cell
//                                 gets the item of its list that reads <text>
//   >select <item>                picks the item that reads <item> in the drop-down list that shows it
//   >set <control name> <text>    types <text> into that text box, or picks the list item that reads (or holds)
//                                 <text> as the list shows it; in a checked list it toggles the item's check
//   >click <text>                 presses the button that reads <text> (a check box is ticked or cleared, a radio
//                                 button chosen, as a mouse click does)
//   >type <text>                  types <text> into the control that has the focus (e.g. a file dialog's file name)
// Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace AcCoreConsoleStandIn
{
    internal static partial class DialogWatcher
    {
        /// <summary>Runs the script's actions on the form while they find their control in it (the others are left
        /// for the window below); returns whether the form was closed by them.</summary>
        private static bool RunScriptActions(Form form)
        {
            while (HostSession.PeekWindowAction(out string action))
            {
                string[] words = action.Substring(1).Trim().Split(new[] { ' ' }, 2);
                Action act = Find(form, words[0].ToLowerInvariant(), words.Length > 1 ? words[1].Trim() : "");
                if (act == null) return false;
                HostSession.TakeWindowAction();
                HostSession.WriteLine("[window action] " + action);
                act();
                if (form.IsDisposed || form.DialogResult != DialogResult.None) return true;
                if (form.Visible) PrintTexts(form.Controls, "  ");
            }
            return false;
        }

        private static Action Find(Form form, string verb, string argument)
        {
            switch (verb)
            {
                case "cell": return FindCell(form, argument);
                case "select":
                    ComboBox list = Controls(form).OfType<ComboBox>().FirstOrDefault(c => c.Items.Cast<object>().Any(i => c.GetItemText(i) == argument));
                    return list == null ? null : (Action)(() => list.SelectedIndex = list.Items.Cast<object>().Select(list.GetItemText).ToList().IndexOf(argument));
                case "set": return FindSet(form, argument);
                case "type":
                    Control focused = form.ActiveControl;
                    while (focused is ContainerControl container && container.ActiveControl != null) focused = container.ActiveControl;
                    return focused == null ? null : (Action)(() => focused.Text = argument);
                case "click":
                    ButtonBase button = Controls(form).OfType<ButtonBase>().FirstOrDefault(b => b.Text == argument);
                    if (button is CheckBox box) return () => box.Checked = !box.Checked;
                    if (button is RadioButton radio) return () => radio.Checked = true;
                    return button is Button pressed ? (Action)pressed.PerformClick : null;
                default: return null;
            }
        }

        private static Action FindSet(Form form, string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2);
            string value = parts.Length > 1 ? parts[1] : "";
            Control control = form.Controls.Find(parts[0], true).FirstOrDefault();
            if (control is TextBox) return () => control.Text = value;
            System.Collections.IList items = control is ComboBox combo ? (System.Collections.IList)combo.Items : control is ListBox box ? box.Items : null;
            if (items == null) return null;
            string Shown(int i) => ((ListControl)control).GetItemText(items[i]);
            int index = Enumerable.Range(0, items.Count).Where(i => Shown(i) == value)
                .Concat(Enumerable.Range(0, items.Count).Where(i => Shown(i).Contains(value))).DefaultIfEmpty(-1).First();
            if (index < 0) return null;
            if (control is CheckedListBox checkedList) return () => checkedList.SetItemChecked(index, !checkedList.GetItemChecked(index));
            if (control is ComboBox comboBox) return () => comboBox.SelectedIndex = index;
            return () => ((ListBox)control).SelectedIndex = index;
        }

        private static Action FindCell(Form form, string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2);
            string row = parts[0], rest = parts.Length > 1 ? parts[1] : "";
            string Header(DataGridViewColumn c) => c.HeaderText.Replace("\r\n", " ").Replace('\n', ' ');
            foreach (DataGridView grid in Controls(form).OfType<DataGridView>())
            {
                DataGridViewColumn target = grid.Columns.Cast<DataGridViewColumn>().Where(c => rest == Header(c) || rest.StartsWith(Header(c) + " ", StringComparison.Ordinal))
                    .OrderByDescending(c => Header(c).Length).FirstOrDefault();
                DataGridViewRow found = grid.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(r => r.Cells.Cast<DataGridViewCell>().Any(c => string.Equals(Convert.ToString(c.Value), row, StringComparison.OrdinalIgnoreCase)))
                    ?? (int.TryParse(row, out int number) && number >= 0 && number < grid.Rows.Count ? grid.Rows[number] : null);
                if (target == null || found == null) continue;
                string text = rest.Length > Header(target).Length ? rest.Substring(Header(target).Length + 1) : "";
                return () =>
                {
                    grid.CurrentCell = found.Cells[target.Index];
                    // Mono's grid does not always start editing a drop-down cell from code: the item is picked from its list instead.
                    if (grid.CurrentCell is DataGridViewComboBoxCell list) { list.Value = list.Items.Cast<object>().FirstOrDefault(i => Convert.ToString(i) == text) ?? text; return; }
                    // A grid that edits on enter is already editing the cell it was moved to.
                    if (!grid.IsCurrentCellInEditMode && !grid.BeginEdit(true) || grid.EditingControl == null) { HostSession.WriteLine("  the cell cannot be edited"); return; }
                    grid.EditingControl.Text = text;
                    grid.EndEdit();
                };
            }
            return null;
        }

        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in Controls(control)) yield return child;
            }
        }
    }

    public static partial class HostSession
    {
        /// <summary>The next script line if it is an action on an open window (it starts with '>').</summary>
        internal static bool PeekWindowAction(out string action)
        {
            action = Input.Count > 0 && Input.First.Value.TrimStart().StartsWith(">", StringComparison.Ordinal) ? Input.First.Value.Trim() : null;
            return action != null;
        }

        internal static void TakeWindowAction() => Input.RemoveFirst();
    }
}
