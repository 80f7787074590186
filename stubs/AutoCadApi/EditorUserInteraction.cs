// Stand-in for AutoCAD's Editor.StartUserInteraction: a modal window hands the command line to the user (here the
// host's script answers the prompts while the window stays shown) and gets the focus back when the interaction
// ends. Not AutoCAD.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        public EditorUserInteraction StartUserInteraction(Control modalForm) =>
            new EditorUserInteraction(modalForm ?? throw new ArgumentNullException(nameof(modalForm)));
    }

    public sealed partial class EditorUserInteraction : IDisposable
    {
        private Control _window;

        internal EditorUserInteraction(Control window) { _window = window; }

        public void End()
        {
            Form form = _window?.FindForm();
            _window = null;
            if (form != null && form.Visible) form.Activate();
        }

        public void Dispose() => End();
    }
}
