// Part of the AutoCAD stand-in host: script lines that answer the window on top, as a person would.
//   [dialog] <button text>        clicks that button
//   [dialog] <control name>=<text> types the text into that text box, or picks the item of a list or combo box
//                                  with that text (or containing it); in a checked list it toggles the item's check
// Each line is echoed, and the window's texts are printed again after it. Not AutoCAD.
using System;
using System.Linq;
using System.Windows.Forms;

namespace AcCoreConsoleStandIn
{
    public static partial class HostSession
    {
        private const string DialogPrefix = "[dialog]";

        /// <summary>The next script line when it answers a window (the prefix removed), else null.</summary>
        internal static string TakeDialogLine()
        {
            if (Input.Count == 0 || !Input.First.Value.TrimStart().StartsWith(DialogPrefix, StringComparison.Ordinal)) return null;
            string line = Input.First.Value.Trim();
            Input.RemoveFirst();
            WriteLine(line);
            return line.Substring(DialogPrefix.Length).Trim();
        }
    }

    internal static partial class DialogWatcher
    {
        private static void Perform(Form form, string action)
        {
            int equals = action.IndexOf('=');
            if (equals < 0)
            {
                Button button = All(form).OfType<Button>().FirstOrDefault(b => b.Text == action && b.Visible && b.Enabled);
                if (button == null) HostSession.WriteLine("[dialog] no button \"" + action + "\" in " + form.Text);
                else button.PerformClick();
            }
            else
            {
                string name = action.Substring(0, equals).Trim(), value = action.Substring(equals + 1).Trim();
                Control control = form.Controls.Find(name, true).FirstOrDefault();
                if (control is TextBox) control.Text = value;
                else if (control is ListBox || control is ComboBox)
                {
                    System.Collections.IList items = control is ComboBox combo ? (System.Collections.IList)combo.Items : ((ListBox)control).Items;
                    int index = Enumerable.Range(0, items.Count).Select(i => (int?)i).FirstOrDefault(i => items[i.Value].ToString() == value)
                        ?? Enumerable.Range(0, items.Count).Select(i => (int?)i).FirstOrDefault(i => items[i.Value].ToString().Contains(value)) ?? -1;
                    if (index < 0) HostSession.WriteLine("[dialog] no item \"" + value + "\" in " + name);
                    else if (control is CheckedListBox checkedList) checkedList.SetItemChecked(index, !checkedList.GetItemChecked(index));
                    else if (control is ComboBox box) box.SelectedIndex = index;
                    else ((ListBox)control).SelectedIndex = index;
                }
                else HostSession.WriteLine("[dialog] no text box or list \"" + name + "\" in " + form.Text);
            }
            if (!form.IsDisposed && form.Visible)
            {
                HostSession.WriteLine("[window] " + form.Text);
                PrintTexts(form.Controls, "  ");
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                yield return control;
                foreach (Control child in All(control)) yield return child;
            }
        }
    }
}
