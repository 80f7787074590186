// Stand-in for AutoCAD's Editor.TraceBoundary (Autodesk.AutoCAD.EditorInput): the loops that the visible curves of the
// current space make around a point, found through the stand-in's regions. Not AutoCAD.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed partial class Editor
    {
        /// <summary>The smallest loop around the seed point and, when asked, the outermost loops inside it (islands), as closed polylines.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            DBObjectCollection curves = new DBObjectCollection();
            foreach (Entity entity in Picking.Selectable(_document.Database)) if (entity is Curve) curves.Add(entity);
            List<Region> regions = Region.CreateFromCurves(curves).Cast<Region>().ToList();
            DBObjectCollection result = new DBObjectCollection();
            Region outer = regions.Where(r => r.Containment(seedPoint) > 0).OrderBy(r => r.Area).FirstOrDefault();
            if (outer == null) return result;
            outer.Explode(result);
            if (!detectIslands) return result;
            bool Inside(Region inner, Region around) => inner != around && inner.LoopPoints.All(p => around.Containment(p) >= 0);
            List<Region> islands = regions.Where(r => r.Containment(seedPoint) < 0 && Inside(r, outer)).ToList();
            foreach (Region island in islands.Where(i => !islands.Any(other => Inside(i, other))))
                island.Explode(result);
            return result;
        }
    }
}
