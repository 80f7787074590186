// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows palettes: the stand-in has no docking frame, so a palette set
// keeps its state and contents and reports when it is shown or closed. Not AutoCAD.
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
    public enum DockSides { None = 0, Left = 4096, Right = 8192, Top = 16384, Bottom = 32768 }

    public partial class PaletteSet
    {
        private readonly List<KeyValuePair<string, Control>> _palettes = new List<KeyValuePair<string, Control>>();
        private bool _visible;

        public PaletteSet(string name) : this(name, Guid.Empty) { }
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }
        public string Name { get; set; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right | DockSides.Top | DockSides.Bottom;
        public DockSides Dock { get; set; } = DockSides.None;
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public bool KeepFocus { get; set; }
        public int Count => _palettes.Count;
        public object Add(string name, Control control)
        {
            _palettes.Add(new KeyValuePair<string, Control>(name, control));
            return control;
        }
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                HostSession.WriteLine("[palette " + (value ? "shown" : "hidden") + "] " + Name);
            }
        }
        public void Close() => Visible = false;
    }
}
