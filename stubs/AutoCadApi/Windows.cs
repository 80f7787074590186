// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows palettes: the stand-in has no docking frame, so a palette set is a
// plain window hosting the controls added to it, laid along the top or bottom of the screen when docked there; closing
// the window hides the palette set. The host prints when it is shown or hidden (PALETTES lists it). Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AcCoreConsoleStandIn;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, Snappable = 256, SingleRowDock = 4096, SingleColDock = 8192 }

    [Flags]
    public enum DockSides { None = 0, Left = 4096, Top = 8192, Right = 16384, Bottom = 32768 }

    public partial class PaletteSet
    {
        internal static readonly List<PaletteSet> Sets = new List<PaletteSet>();
        private readonly List<KeyValuePair<string, Control>> _palettes = new List<KeyValuePair<string, Control>>();
        private bool _visible;
        private DockSides _dock = DockSides.None;
        private Form _window;

        public PaletteSet(string name) : this(name, Guid.Empty) { }
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; Sets.Add(this); }
        public string Name { get; set; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        public DockSides Dock { get => _dock; set { _dock = value; Place(); } }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public bool KeepFocus { get; set; }
        public int Count => _palettes.Count;
        /// <summary>
        /// Returns the control itself, where AutoCAD returns the Palette it creates for it.
        /// </summary>
        public object Add(string name, Control control)
        {
            _palettes.Add(new KeyValuePair<string, Control>(name, control));
            Window.Controls.Add(control);
            return control;
        }
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                if (value) { Place(); Window.Show(); System.Windows.Forms.Application.DoEvents(); }
                else Window.Hide();
                HostSession.WriteLine("[palette " + (value ? "shown" : "hidden") + "] " + Name);
            }
        }
        public void Close() => Visible = false;

        internal Form Window
        {
            get
            {
                if (_window != null) return _window;
                _window = new Form { Text = Name, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.SizableToolWindow };
                _window.FormClosing += (sender, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Visible = false; } };
                return _window;
            }
        }

        /// <summary>
        /// Only Top and Bottom are laid out, as a borderless strip spanning the working area; Left,
        /// Right and None all leave a floating sizable window, unlike AutoCAD, which can dock a
        /// palette set on its left or right side too.
        /// </summary>
        private void Place()
        {
            if (_window == null) return;
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            int height = Math.Max(Size.Height, MinimumSize.Height);
            bool docked = _dock == DockSides.Top || _dock == DockSides.Bottom;
            _window.FormBorderStyle = docked ? FormBorderStyle.None : FormBorderStyle.SizableToolWindow;
            if (docked) _window.Bounds = new Rectangle(screen.Left, _dock == DockSides.Top ? screen.Top : screen.Bottom - height, screen.Width, height);
            else if (!Size.IsEmpty) _window.ClientSize = Size;
        }
    }
}
