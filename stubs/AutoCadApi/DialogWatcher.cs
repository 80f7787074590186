// Part of the AutoCAD stand-in host: prints every window the plug-in opens (title and texts), so a run's output
// shows it. Script lines that start with '>' act on it (DialogScript.cs). With ACCORECONSOLE_DIALOGS=close each
// window is then closed (Cancel), for unattended runs; otherwise a person answers it. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace AcCoreConsoleStandIn
{
    internal static partial class DialogWatcher
    {
        private static readonly HashSet<Form> Seen = new HashSet<Form>();

        /// <summary>Watches for windows where there is a display to show them on.</summary>
        public static void Install()
        {
            try { Application.Idle += OnIdle; }
            catch (TypeInitializationException) { HostSession.WriteLine("(no display: windows cannot be shown)"); }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            foreach (Form form in new List<Form>(EnumerateOpenForms()))
            {
                if (!form.Visible || !Seen.Add(form)) continue;
                HostSession.WriteLine("[window] " + form.Text);
                // Mono draws a message box's text itself (no control holds it): print it from the form.
                if (form.GetType().GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(form) is string message)
                    HostSession.WriteLine("  Message: " + message);
                PrintTexts(form.Controls, "  ");
                if (RunScriptActions(form)) continue;
                if (form.Visible && string.Equals(Environment.GetEnvironmentVariable("ACCORECONSOLE_DIALOGS"), "close", StringComparison.OrdinalIgnoreCase))
                {
                    HostSession.WriteLine("[window closed] " + form.Text);
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                }
            }
        }

        private static IEnumerable<Form> EnumerateOpenForms()
        {
            foreach (Form form in Application.OpenForms) yield return form;
        }

        internal static void PrintTexts(Control.ControlCollection controls, string indent)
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
