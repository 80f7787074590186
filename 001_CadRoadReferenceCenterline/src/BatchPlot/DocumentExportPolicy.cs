/*
 * Validates and holds how a source document is to be exported, and carries the outcome of an
 * export. DocumentExportPolicy checks at construction that the format is defined, that file
 * formats have a dot-prefixed extension (.pdf for PDF) and that printer formats name a printer
 * queue, then stores trimmed values. DocumentExportResult records a completion kind and
 * diagnostic, plus optional print-queue job details.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.IO;

    public sealed class DocumentExportResult
    {
        /// <summary>
        /// Short form for results without queue details: job id 0, empty document name and a
        /// DateTime.MinValue receipt.
        /// </summary>
        public DocumentExportResult(
            DocumentExportCompletionKind completionKind,
            string diagnostic)
            : this(completionKind, diagnostic, 0, string.Empty, DateTime.MinValue)
        {
        }

        public DocumentExportResult(
            DocumentExportCompletionKind completionKind,
            string diagnostic,
            int queueJobId,
            string queueDocumentName,
            DateTime queueReceiptUtc)
        {
            // An undefined enum value is rejected before any property is set.
            if (!Enum.IsDefined(typeof(DocumentExportCompletionKind), completionKind))
                throw new ArgumentOutOfRangeException("completionKind");
            CompletionKind = completionKind;
            Diagnostic = diagnostic ?? string.Empty;
            QueueJobId = queueJobId;
            QueueDocumentName = queueDocumentName ?? string.Empty;
            // The receipt time is stored as given, without conversion to UTC.
            QueueReceiptUtc = queueReceiptUtc;
        }

        public DocumentExportCompletionKind CompletionKind { get; private set; }

        public string Diagnostic { get; private set; }

        public int QueueJobId { get; private set; }

        public string QueueDocumentName { get; private set; }

        public DateTime QueueReceiptUtc { get; private set; }
    }

    public sealed class DocumentExportPolicy
    {
        public DocumentExportPolicy(
            DocumentExportFormat format,
            string windowsPrinterQueue,
            string outputExtension)
        {
            if (!Enum.IsDefined(typeof(DocumentExportFormat), format))
                throw new ArgumentOutOfRangeException("format");
            string normalizedExtension = (outputExtension ?? string.Empty).Trim();
            // The interactive queue format skips the extension check, and its OutputExtension is
            // always empty.
            if (format != DocumentExportFormat.PrinterQueueInteractive)
            {
                // For example " .pdf " trims to ".pdf" and passes; "pdf" without a dot, or a value
                // with an invalid filename character, throws.
                if (normalizedExtension.Length == 0 ||
                    normalizedExtension[0] != '.' ||
                    normalizedExtension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new ArgumentException(
                        "Output extension must start with a dot and contain no invalid filename characters.",
                        "outputExtension");
                }
            }
            // Compared ignoring case, so ".PDF" is accepted and stored as ".PDF", not lowercased.
            if (format == DocumentExportFormat.PdfFile &&
                !string.Equals(normalizedExtension, ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("PDF export requires the .pdf extension.",
                    "outputExtension");
            }
            // Both printer formats need a queue name that is not blank after trimming; other
            // formats allow a blank queue, which is stored as empty.
            if ((format == DocumentExportFormat.PrinterFile ||
                    format == DocumentExportFormat.PrinterQueueInteractive) &&
                string.IsNullOrEmpty((windowsPrinterQueue ?? string.Empty).Trim()))
            {
                throw new ArgumentException(
                    "Printer-file export requires an exact Windows printer queue.",
                    "windowsPrinterQueue");
            }
            Format = format;
            WindowsPrinterQueue = (windowsPrinterQueue ?? string.Empty).Trim();
            OutputExtension = format == DocumentExportFormat.PrinterQueueInteractive
                ? string.Empty
                : normalizedExtension;
            // Every policy gets this same fixed value; no constructor argument changes it.
            PageSetupPolicy = "PreserveSourceOnly";
        }

        public DocumentExportFormat Format { get; private set; }

        public string WindowsPrinterQueue { get; private set; }

        public string OutputExtension { get; private set; }

        public string PageSetupPolicy { get; private set; }
    }
}
