/*
 * Thin wrappers over BatchPlotAtomicFileOutput.Write: one fixes the extension to ".pdf", and the
 * other passes the caller's extension through.
 */
using System;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public static class BatchPlotAtomicPdfOutput
    {
        public static string Write(string plannedTarget, Action<string> writeTemporaryPdf)
        {
            return BatchPlotAtomicFileOutput.Write(plannedTarget, ".pdf", writeTemporaryPdf);
        }

        public static string Write(string plannedTarget, string outputExtension, Action<string> writeTemporaryFile)
        {
            return BatchPlotAtomicFileOutput.Write(plannedTarget, outputExtension, writeTemporaryFile);
        }
    }
}
