// Stand-in for AutoCAD's point monitor (Autodesk.AutoCAD.EditorInput): a point prompt raises Editor.PointMonitor
// with the point the cursor reaches before it is taken; script points count as mouse picks. Not AutoCAD.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    [Flags]
    public enum PointHistoryBits { FromKeyboard = 1, CoordPending = 2 }

    public sealed partial class InputPointContext
    {
        internal InputPointContext(Point3d computedPoint, Point3d lastPoint, PointHistoryBits history)
        {
            ComputedPoint = computedPoint;
            LastPoint = lastPoint;
            History = history;
        }
        public bool PointComputed => true;
        public Point3d ComputedPoint { get; }
        public Point3d LastPoint { get; }
        public PointHistoryBits History { get; }
    }

    public sealed partial class PointMonitorEventArgs
    {
        internal PointMonitorEventArgs(InputPointContext context) { Context = context; }
        public InputPointContext Context { get; }
    }

    public sealed partial class Editor
    {
        private Point3d _lastPoint;

        /// <summary>The cursor reaches a picked point: monitors see it, then it becomes the last point.</summary>
        private void MonitorPick(Point3d point)
        {
            PointMonitor?.Invoke(this, new PointMonitorEventArgs(new InputPointContext(point, _lastPoint, 0)));
            _lastPoint = point;
        }
    }
}
