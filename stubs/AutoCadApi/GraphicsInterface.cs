// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface transient graphics: the manager keeps what is added
// until it is erased (nothing is drawn: the console host has no screen). Not AutoCAD.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectShortTerm = 0, DirectTopmost = 2 }

    public sealed partial class TransientManager
    {
        private readonly List<Entity> _transients = new List<Entity>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        /// <summary>The transients shown now, in the order they were added.</summary>
        internal IList<Entity> Transients => _transients.AsReadOnly();

        public bool AddTransient(Entity drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || drawable.IsDisposed || _transients.Contains(drawable)) return false;
            _transients.Add(drawable);
            return true;
        }

        public bool EraseTransient(Entity drawable, IntegerCollection viewportNumbers) => _transients.Remove(drawable);
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Viewport numbers a transient is shown in (empty: all).</summary>
    public partial class IntegerCollection : List<int>
    {
    }
}
