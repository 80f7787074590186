// Stand-in for AutoCAD's external references (Autodesk.AutoCAD.DatabaseServices): a block definition whose BLOCK
// record names a drawing file (xref=path); resolving reads that drawing and takes its model space as the
// definition's contents; a missing file leaves it unresolved. Not AutoCAD.
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        public void ResolveXrefs(bool useThreadEngine, bool doNewOnly)
        {
            foreach (BlockTableRecord xref in BlockTable.Records.Cast<BlockTableRecord>().Where(b => !b.IsErased && b.IsFromExternalReference).ToList())
            {
                if (doNewOnly && xref.Entities.Count > 0) continue;
                string path = xref.PathName;
                if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(Filename)) path = Path.Combine(Path.GetDirectoryName(Filename), path);
                if (!File.Exists(path)) continue;   // stays unresolved (empty), as a missing xref does
                using (Database source = new Database(false, true))
                {
                    source.ReadDwgFile(path, FileShare.Read, true, "");
                    foreach (Entity entity in xref.Entities.ToList()) Forget(entity);
                    BlockTableRecord model = (BlockTableRecord)source.BlockTable.Find(BlockTableRecord.ModelSpace);
                    foreach (Entity entity in model.Entities.Where(e => !e.IsErased))
                    {
                        Entity copy = (Entity)entity.Clone();
                        if (!LayerTable.Has(copy.Layer)) LayerTable.Add(new LayerTableRecord { Name = copy.Layer });
                        xref.Entities.Add(copy);
                        copy.Owner = xref;
                        Register(copy);
                    }
                }
            }
        }
    }
}
