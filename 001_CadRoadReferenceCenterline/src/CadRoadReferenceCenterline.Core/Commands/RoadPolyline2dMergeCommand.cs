/*
 * Registers an AutoCAD command that takes lines, lightweight polylines and 2D polylines from the
 * pick-first set or a prompt, reads them strictly inside one transaction, joins them with
 * RoadPolyline2dMergeCore.Connect and draws the result as one 2D polyline. When the join fails,
 * the diagnostic is printed and the transaction ends uncommitted. Any exception becomes a
 * command-line message instead of propagating.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Algorithms;
using CadRoadReferenceCenterline.CadIO;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// 将所选 LINE、LWPOLYLINE、POLYLINE 合并为单一二维多段线（POLYLINE）的命令。
    /// </summary>
    public sealed class RoadPolyline2dMergeCommand
    {
        [CommandMethod("RDMERGE2DPOLYLINE", CommandFlags.UsePickSet)]
        public void Run()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return;
            var editor = document.Editor;
            ObjectId[]? selected;
            // When TrySelectMany returns false, the command ends here without any message.
            if (!CommandPreselection.TrySelectMany(document, entity => entity is Line || entity is Polyline || entity is Polyline2d, () => editor.GetSelection(
                new PromptSelectionOptions { MessageForAdding = "\n请选择要合并的直线、二维多段线或轻量多段线: " }), out selected)) return;
            try
            {
                using var transaction = document.Database.TransactionManager.StartTransaction();
                var reader = new CadRoadPolyline2dReader(transaction);
                var result = RoadPolyline2dMergeCore.Connect(reader.ReadStrict(selected!));
                // Returning here disposes the transaction without Commit, so nothing is written to
                // the drawing.
                if (!result.IsSuccess) { editor.WriteMessage("\n" + result.Diagnostic); return; }
                new CadPolyline2dWriter(document.Database, transaction).Draw(result.Points!, result.IsClosed);
                // Commit runs only after Draw returns; if Draw throws, the catch below reports the
                // error and the transaction is disposed uncommitted.
                transaction.Commit();
                editor.WriteMessage($"\n合并完成，已生成一条包含 {result.Points!.Count} 个顶点的二维多段线（POLYLINE）。");
            }
            catch (System.Exception ex) { editor.WriteMessage("\n二维多段线合并失败：" + ex.Message); }
        }
    }
}
