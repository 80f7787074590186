// Stand-in for AutoCAD's Editor.DrawVector (Autodesk.AutoCAD.EditorInput): the host has no screen, so each
// temporary vector is printed as a line of the run's output. Not AutoCAD.
using AcCoreConsoleStandIn;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted) =>
            HostSession.WriteLine("[vector] " + from.X + "," + from.Y + " " + to.X + "," + to.Y + " color " + color);
    }
}
