namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Kind of file a resolved plot configuration writes.  Persisted as an
    /// integer in the plug-in settings (DataMember 41); a missing value reads
    /// as 0, so Unconfigured must stay 0 and means "ask with Save As".
    /// </summary>
    public enum BatchPlotOutputKind
    {
        Unconfigured = 0,
        PdfFile = 1,
        FileOutput = 2
    }
}
