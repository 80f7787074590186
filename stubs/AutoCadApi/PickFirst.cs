// Stand-in for picking objects at AutoCAD's Command: prompt (noun-verb selection): a script point given where a
// command name is expected is a click on the object under it, which joins the pickfirst set that UsePickSet
// commands read through Editor.SelectImplied. Not AutoCAD.
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcCoreConsoleStandIn
{
    public static partial class HostSession
    {
        private static bool PickAtCommandPrompt(string line)
        {
            Document document = CoreApp.DocumentManager.MdiActiveDocument;
            if (document == null || !ScriptPoint.TryParse(line, null, out Point3d point)) return false;
            Entity picked = Picking.At(document.Database, point);
            if (picked == null) return true;
            PromptSelectionResult current = document.Editor.SelectImplied();
            ObjectId[] ids = current.Status == PromptStatus.OK ? current.Value.GetObjectIds() : new ObjectId[0];
            if (!ids.Contains(picked.ObjectId)) document.Editor.SetImpliedSelection(ids.Concat(new[] { picked.ObjectId }).ToArray());
            return true;
        }
    }
}
