/*
 * Turns raw printer-queue notification fields into per-job evidence records. The decoder keeps
 * only JobDocumentField entries with a positive job id and non-blank text. It folds them into one
 * document name per job and gives every record the same observation time.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public sealed class PrinterQueueNotificationField
    {
        public PrinterQueueNotificationField(int jobId, int field, string text)
        {
            JobId = jobId;
            Field = field;
            Text = text ?? string.Empty;
        }

        public int JobId { get; private set; }
        public int Field { get; private set; }
        public string Text { get; private set; }
    }

    public static class PrinterQueueNotificationDecoder
    {
        public const int JobDocumentField = 13;

        public static IList<PrinterQueueJobEvidence> Decode(
            IEnumerable<PrinterQueueNotificationField> fields,
            DateTime observedUtc)
        {
            Dictionary<int, string> documents = new Dictionary<int, string>();
            foreach (PrinterQueueNotificationField field in fields ?? new PrinterQueueNotificationField[0])
            {
                // A later field for the same job overwrites the earlier one, so the last non-blank
                // document name for each job id wins. The text is stored trimmed.
                if (field.JobId > 0
                    && field.Field == JobDocumentField
                    && !string.IsNullOrEmpty(field.Text.Trim()))
                {
                    documents[field.JobId] = field.Text.Trim();
                }
            }

            List<PrinterQueueJobEvidence> result = new List<PrinterQueueJobEvidence>();
            foreach (KeyValuePair<int, string> item in documents)
            {
                // Only positive ids reach this loop, so the evidence constructor's range check
                // never fires for decoded results. observedUtc becomes each record's SubmittedUtc.
                result.Add(new PrinterQueueJobEvidence(item.Key, item.Value, observedUtc));
            }

            return result.AsReadOnly();
        }
    }

    public sealed class PrinterQueueJobEvidence
    {
        public PrinterQueueJobEvidence(int jobId, string documentName, DateTime submittedUtc)
        {
            // A job id must be positive, and a null document name becomes empty.
            if (jobId <= 0) throw new ArgumentOutOfRangeException("jobId");
            JobId = jobId;
            DocumentName = documentName ?? string.Empty;
            SubmittedUtc = submittedUtc;
        }

        public int JobId { get; private set; }
        public string DocumentName { get; private set; }
        public DateTime SubmittedUtc { get; private set; }
    }
}
