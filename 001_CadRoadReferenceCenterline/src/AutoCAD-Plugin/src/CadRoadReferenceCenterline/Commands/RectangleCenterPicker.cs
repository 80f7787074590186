/*
 * Lets the user pick two opposite rectangle corners in the current UCS and returns the rectangle's
 * center in world coordinates. After the first corner, a transient outline with diagonals follows
 * the cursor while the second corner is prompted. The nested preview owns its transient entities
 * and erases them on every redraw and on disposal. The raw UCS corners go to
 * TextRectangleCenterCalculator, and only its result is transformed to world.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;

namespace CadRoadReferenceCenterline.Commands
{
    internal static class RectangleCenterPicker
    {
        internal static bool TryPick(Document document, string firstPrompt, string secondPrompt, out Point3d centerWorld)
        {
            // The out value stays the world origin on every false return, so callers should read
            // it only when true comes back.
            centerWorld = Point3d.Origin;
            if (document == null) return false;
            Editor editor = document.Editor;
            // GetPoint returns UCS coordinates, so this point is transformed for the world-space
            // preview but passed raw to the calculator.
            PromptPointResult first = editor.GetPoint(firstPrompt);
            if (first.Status != PromptStatus.OK) return false;

            PromptPointResult second;
            using (RectanglePreview preview = new RectanglePreview())
            {
                PointMonitorEventHandler monitor = delegate(object sender, PointMonitorEventArgs args)
                {
                    // Events can arrive before a cursor point is computed; those are skipped and
                    // the last preview stays on screen.
                    if (args != null && args.Context != null && args.Context.PointComputed)
                    {
                        // ComputedPoint is already in world coordinates, so only the first corner
                        // needs transforming here.
                        preview.Show(first.Value.TransformBy(editor.CurrentUserCoordinateSystem), args.Context.ComputedPoint, editor.CurrentUserCoordinateSystem);
                    }
                };
                editor.PointMonitor += monitor;
                try
                {
                    PromptPointOptions options = new PromptPointOptions(secondPrompt)
                    {
                        UseBasePoint = true,
                        BasePoint = first.Value
                    };
                    second = editor.GetPoint(options);
                }
                finally
                {
                    // Detaching in finally stops the handler from drawing after the prompt, even
                    // if GetPoint throws; the using block then erases the preview whatever the
                    // result.
                    editor.PointMonitor -= monitor;
                }
            }
            if (second.Status != PromptStatus.OK) return false;

            try
            {
                Matrix3d ucsToWorld = editor.CurrentUserCoordinateSystem;
                Point3d first2 = first.Value;
                Point3d second2 = second.Value;
                TextRectangleCenter center;
                if (!TextRectangleCenterCalculator.TryCalculate(first2.X, first2.Y, first2.Z, second2.X, second2.Y, second2.Z, out center))
                {
                    // Any rejection by the calculator ends the pick with a message; no partial
                    // center is returned.
                    editor.WriteMessage("\n矩形宽度和高度必须大于零，且角点坐标必须有效。");
                    return false;
                }
                centerWorld = new Point3d(center.X, center.Y, center.Z).TransformBy(ucsToWorld);
                return true;
            }
            catch (System.Exception exception)
            {
                editor.WriteMessage("\n无法换算当前 UCS 矩形坐标，图形未修改：" + exception.Message);
                return false;
            }
        }

        private sealed class RectanglePreview : IDisposable
        {
            private readonly List<Entity> _entities = new List<Entity>();

            public void Show(Point3d firstWorld, Point3d secondWorld, Matrix3d ucsToWorld)
            {
                Clear();
                try
                {
                    Matrix3d worldToUcs = ucsToWorld.Inverse();
                    Point3d first = firstWorld.TransformBy(worldToUcs);
                    Point3d second = secondWorld.TransformBy(worldToUcs);
                    // Corners are rebuilt in UCS so the sides follow the UCS axes: UCS corners
                    // (0,0,0) and (4,2,0) give the outline (0,0),(4,0),(4,2),(0,2), and the two
                    // lines are its diagonals, crossing at (2,1).
                    Point3d p1 = new Point3d(first.X, first.Y, first.Z).TransformBy(ucsToWorld);
                    Point3d p2 = new Point3d(second.X, first.Y, first.Z).TransformBy(ucsToWorld);
                    Point3d p3 = new Point3d(second.X, second.Y, second.Z).TransformBy(ucsToWorld);
                    Point3d p4 = new Point3d(first.X, second.Y, second.Z).TransformBy(ucsToWorld);
                    Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { p1, p2, p3, p4 }), true));
                    Add(new Line(p1, p3));
                    Add(new Line(p2, p4));
                }
                catch
                {
                    // A failure while building or adding removes the partial preview rather than
                    // leaving half a rectangle.
                    Clear();
                }
            }

            public void Dispose() { Clear(); }

            private void Add(Entity entity)
            {
                try
                {
                    // If AddTransient throws, the entity is not yet tracked, so it is disposed
                    // here before the exception reaches Show.
                    TransientManager.CurrentTransientManager.AddTransient(entity, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                    _entities.Add(entity);
                }
                catch
                {
                    entity.Dispose();
                    throw;
                }
            }

            private void Clear()
            {
                TransientManager transientManager = TransientManager.CurrentTransientManager;
                // Erase errors from AutoCAD are swallowed so every entity is still disposed and
                // the list is emptied.
                for (int index = _entities.Count - 1; index >= 0; index--)
                {
                    Entity entity = _entities[index];
                    try { transientManager.EraseTransient(entity, new IntegerCollection()); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    entity.Dispose();
                }
                _entities.Clear();
            }
        }
    }
}
