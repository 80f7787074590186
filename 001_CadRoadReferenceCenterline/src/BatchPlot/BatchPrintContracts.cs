namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;

    public enum BatchPrintSourceKind
    {
        CadDrawing,
        Dwg = CadDrawing,
        WordDocument,
        ExcelWorkbook
    }

    public enum CadDrawingFormatCompatibilityStatus
    {
        Unknown,
        Compatible,
        Incompatible
    }

    public interface IAtomicPdfPublisher
    {
        string Publish(string plannedTarget, Action<string> writeTemporaryPdf);
    }
}
