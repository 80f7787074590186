/*
 * Registers RDWALLCALC, which opens the retaining wall calculation workbench as a modal dialog
 * with the stored settings and the store's Save method, then writes a command-line note once the
 * dialog closes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CoreSettings;
using CadRoadReferenceCenterline.Domain;
using CadRoadReferenceCenterline.Plugin;
using CadRoadReferenceCenterline.RetainingWall;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>Opens the AutoCAD-hosted calculation workbench; it does not write DWG data.</summary>
    public sealed class RetainingWallCalculationCommand
    {
        [CommandMethod("RDWALLCALC")]
        public void CalculatePrototype()
        {
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            SettingsStore store = new SettingsStore(SettingsStore.GetDefaultPath());
            // Save is passed as a callback, so saving happens only when the dialog calls it; the
            // using block disposes the form after the modal loop returns.
            using (RetainingWallCalculationDialog dialog = new RetainingWallCalculationDialog(store.Load(), store.Save))
                Application.ShowModalDialog(dialog);
            document.Editor.WriteMessage("\n挡墙计算工作台已关闭；返回不会隐式保存输入、尺寸表或 DWG。 仅闭合分项可显示通过/不通过，未闭合项保持 RequiredMissing / 无法判定。");
        }
    }
}
