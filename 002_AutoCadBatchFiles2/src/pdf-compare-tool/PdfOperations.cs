using System;
using System.IO;
using CadRoadReferenceCenterline.BatchPlot;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CadRoadReferenceCenterline.OfficeWorker
{
    /// <summary>
    /// The worker's PDF work (PDFsharp): merging PDFs into one, and checking that a PDF Office wrote can be read.
    /// </summary>
    internal static class PdfOperations
    {
        /// <summary>Copies every page of the request's PDFs, in their order, into one PDF at OutputPath.</summary>
        public static OfficeWorkerResponse Merge(OfficeWorkerRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (request.InputPdfPaths == null || request.InputPdfPaths.Count == 0)
                throw new InvalidOperationException("No PDF files to merge.");
            if (string.IsNullOrEmpty(request.OutputPath)) throw new InvalidOperationException("Output path is required.");
            int pages = 0;
            using (PdfDocument merged = new PdfDocument())
            {
                foreach (string path in request.InputPdfPaths)
                {
                    if (!File.Exists(path)) throw new FileNotFoundException("PDF source not found: " + path, path);
                    using (PdfDocument source = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                    {
                        foreach (PdfPage page in source.Pages) merged.AddPage(page);
                        pages += source.PageCount;
                    }
                }
                merged.Save(request.OutputPath);
            }
            return new OfficeWorkerResponse
            {
                Success = true,
                ResultKind = "FileCreated",
                Diagnostic = "Merged " + request.InputPdfPaths.Count + " PDF files into " + pages + " pages."
            };
        }

        /// <summary>Opens the PDF and counts its pages; an unreadable or empty PDF answers Success=false.</summary>
        public static OfficeWorkerResponse Inspect(string path)
        {
            try
            {
                using (PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                {
                    if (document.PageCount == 0)
                        return new OfficeWorkerResponse { Success = false, Diagnostic = "PDF has no pages: " + path };
                    return new OfficeWorkerResponse { Success = true, Diagnostic = "PDF pages: " + document.PageCount };
                }
            }
            catch (Exception error)
            {
                return new OfficeWorkerResponse { Success = false, Diagnostic = error.Message };
            }
        }
    }
}
