// Part of the AutoCAD stand-in host: prints every window the plug-in opens (title and texts), so a run's output
// shows it. With ACCORECONSOLE_DIALOGS=close each window is closed (Cancel) once shown, for unattended runs;
// otherwise a person answers it. Script lines starting with [dialog] answer the window on top first
// (DialogScript.cs). Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AcCoreConsoleStandIn
{
    internal static partial class DialogWatcher
    {
        private static readonly HashSet<Form> Seen = new HashSet<Form>();
        private static readonly HashSet<Form> Closed = new HashSet<Form>();

        /// <summary>Watches for windows where there is a display to show them on.</summary>
        public static void Install()
        {
            try { Application.Idle += OnIdle; }
            catch (TypeInitializationException) { HostSession.WriteLine("(no display: windows cannot be shown)"); }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            List<Form> visible = new List<Form>(EnumerateOpenForms()).FindAll(f => f.Visible && !f.IsDisposed);
            foreach (Form form in visible)
            {
                if (!Seen.Add(form)) continue;
                HostSession.WriteLine("[window] " + form.Text);
                PrintTexts(form.Controls, "  ");
            }
            if (visible.Count == 0) return;
            Form top = visible[visible.Count - 1];
            string action = HostSession.TakeDialogLine();
            if (action != null) Perform(top, action);
            else if (string.Equals(Environment.GetEnvironmentVariable("ACCORECONSOLE_DIALOGS"), "close", StringComparison.OrdinalIgnoreCase) && Closed.Add(top))
            {
                HostSession.WriteLine("[window closed] " + top.Text);
                top.DialogResult = DialogResult.Cancel;
                top.Close();
            }
        }

        private static IEnumerable<Form> EnumerateOpenForms()
        {
            foreach (Form form in Application.OpenForms) yield return form;
        }

        private static void PrintTexts(Control.ControlCollection controls, string indent)
        {
            foreach (Control control in controls)
            {
                if (!string.IsNullOrWhiteSpace(control.Text))
                    HostSession.WriteLine(indent + control.GetType().Name + ": " + control.Text.Replace("\r\n", "\n").Replace("\n", "\n" + indent + "  "));
                PrintTexts(control.Controls, indent + "  ");
            }
        }
    }
}
