/*
 * Defines RDCFILETAB, which asks NativeFileTabCompatibility to run AutoCAD's FILETAB on the next
 * Idle and reports the outcome on the active document's command line, if there is one.
 */
using Acad = Autodesk.AutoCAD;
using Autodesk.AutoCAD.Runtime;

namespace CadRoadReferenceCenterline.Plugin
{
    public sealed class NativeFileTabCommand
    {
        [CommandMethod("RDCFILETAB")]
        public void ShowNativeFileTab()
        {
            Acad.ApplicationServices.Document document =
                Acad.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // False means this AutoCAD release lacks FILETAB, and nothing was scheduled.
            if (!NativeFileTabCompatibility.ScheduleForActiveDocument())
            {
                if (document != null)
                {
                    document.Editor.WriteMessage("\n当前 AutoCAD 版本不提供原生 FILETAB 命令。");
                }
                return;
            }
            if (document != null)
            {
                document.Editor.WriteMessage("\n已请求显示 AutoCAD 原生 FILETAB。\n");
            }
        }
    }
}
