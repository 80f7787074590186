/*
 * Contracts for exporting documents through a separate Office worker process. A resolver finds the
 * worker path, and a runner sends it one request with a timeout and returns its response. An
 * exporter probes and exports a source snapshot, and a merger combines PDFs when it reports itself
 * available. An inventory captures and terminates Office processes.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;

    public enum DocumentExportFormat
    {
        Pdf,
        /// <summary>
        /// PdfFile and PdfFixedFormat are aliases with the same value as Pdf.
        /// </summary>
        PdfFile = Pdf,
        PdfFixedFormat = Pdf,
        PrinterFile,
        PrinterQueueInteractive
    }

    public enum DocumentExportCompletionKind
    {
        CompletedAndDisposed,
        SubmittedToPrinter
    }

    public enum MixedBatchPlanErrorCode
    {
        InvalidMode,
        InvalidOutputDirectory,
        NoApprovedItems,
        CadItemRequiresCadPlanner,
        DuplicateSequence,
        EmptyPages,
        PdfMergerUnavailable,
        CombinedPrinterFileUnsupported
    }

    public interface IDocumentPdfExporter
    {
        DocumentPdfProbeResult Probe(BatchPrintSourceSnapshot source, DocumentExportPolicy policy);
        DocumentExportResult Export(BatchPrintSourceSnapshot source, DocumentExportPolicy policy, string temporaryOutputPath);
    }

    public interface IPdfMerger
    {
        bool IsAvailable { get; }
        void Merge(IList<string> sourcePdfPaths, string destinationPdfPath);
    }

    public interface IOfficeWorkerPathResolver
    {
        string ResolveWorkerPath();
    }

    public interface IOfficeWorkerProcessRunner
    {
        OfficeWorkerResponse Run(string workerPath, OfficeWorkerRequest request, TimeSpan timeout);
    }

    public interface IOfficeProcessInventory
    {
        IList<OfficeProcessIdentity> Capture();
        void Terminate(OfficeProcessIdentity identity);
    }
}
