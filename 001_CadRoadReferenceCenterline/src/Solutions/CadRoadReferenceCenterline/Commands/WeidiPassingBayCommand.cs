/*
 * Registers the modal RDWEIDIPASSINGBAY command, which shows a WeidiPassingBayDialog modally and
 * disposes it once ShowDialog returns.
 */
using Autodesk.AutoCAD.Runtime;
using CadRoadReferenceCenterline.Plugin;

namespace CadRoadReferenceCenterline.Commands
{
    /// <summary>
    /// 会车分段设置命令入口。
    /// </summary>
    public sealed class WeidiPassingBayCommand
    {
        [CommandMethod("RDWEIDIPASSINGBAY", CommandFlags.Modal)]
        public void Run()
        {
            using (WeidiPassingBayDialog dialog = new WeidiPassingBayDialog())
            {
                dialog.ShowDialog();
            }
        }
    }
}
