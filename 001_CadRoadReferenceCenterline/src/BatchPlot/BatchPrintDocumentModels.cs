/*
 * Immutable values for the batch-print work. A source snapshot records a file's path, kind, size
 * and last write time at capture, and MatchesCurrentFile later checks that the file on disk is
 * unchanged. An item pairs a snapshot with its page tokens, a suggested file name and an approval
 * flag, and changes approval only by producing a new item. Collections passed in are copied into
 * read-only wrappers, so callers cannot alter them afterwards. The publisher only forwards to
 * BatchPlotAtomicPdfOutput.Write.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;

    public sealed class BatchPrintSourceSnapshot
    {
        public BatchPrintSourceSnapshot(
            string fullPath,
            BatchPrintSourceKind sourceKind,
            long length,
            DateTime lastWriteTimeUtc)
        {
            // The kind is validated before the path, so an undefined enum value fails with
            // ArgumentOutOfRangeException even when the path is also bad.
            if (!Enum.IsDefined(typeof(BatchPrintSourceKind), sourceKind))
                throw new ArgumentOutOfRangeException("sourceKind");
            // FullPath is always absolute; SourceId is the same path without trailing separators,
            // the key BatchPlotPathKey compares.
            FullPath = Path.GetFullPath(fullPath ?? string.Empty);
            if (length < 0)
                throw new ArgumentOutOfRangeException("length");
            SourceKind = sourceKind;
            Length = length;
            // ToUniversalTime leaves a Utc value unchanged but treats an Unspecified one as local
            // time; Capture passes FileInfo.LastWriteTimeUtc, which is already UTC.
            LastWriteTimeUtc = lastWriteTimeUtc.ToUniversalTime();
            SourceId = BatchPlotPathKey.Normalize(FullPath);
        }

        public string SourceId { get; private set; }

        public string FullPath { get; private set; }

        public BatchPrintSourceKind SourceKind { get; private set; }

        public long Length { get; private set; }

        public DateTime LastWriteTimeUtc { get; private set; }

        /// <summary>
        /// Throws ArgumentException carrying the TryResolve diagnostic when the path is not
        /// eligible; reading Length for a file that vanished after the check throws
        /// FileNotFoundException.
        /// </summary>
        public static BatchPrintSourceSnapshot Capture(string path)
        {
            string fullPath;
            BatchPrintSourceKind kind;
            string diagnostic;
            if (!BatchPrintDocumentEligibility.TryResolve(path, out fullPath, out kind, out diagnostic))
                throw new ArgumentException(diagnostic, "path");
            FileInfo info = new FileInfo(fullPath);
            return new BatchPrintSourceSnapshot(
                fullPath,
                kind,
                info.Length,
                info.LastWriteTimeUtc);
        }

        /// <summary>
        /// Returns true only when the file still exists with exactly the captured length and UTC
        /// write time; any difference, even a newer write time with the same size, fails with a
        /// diagnostic. Recoverable I/O errors also return false instead of throwing.
        /// </summary>
        public bool MatchesCurrentFile(out string diagnostic)
        {
            diagnostic = string.Empty;
            try
            {
                FileInfo info = new FileInfo(FullPath);
                if (!info.Exists)
                {
                    diagnostic = "源文件已不存在。";
                    return false;
                }
                if (info.Length != Length || info.LastWriteTimeUtc != LastWriteTimeUtc)
                {
                    diagnostic = "源文件在确认后已发生变化。";
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception))
                {
                    throw;
                }
                diagnostic = "无法复验源文件：" + exception.Message;
                return false;
            }
        }
    }

    public sealed class BatchPrintPageToken
    {
        /// <summary>
        /// TokenId must be non-empty and ordinal zero or more; a null display name becomes empty.
        /// </summary>
        public BatchPrintPageToken(string tokenId, string displayName, int ordinal)
        {
            if (string.IsNullOrEmpty(tokenId))
                throw new ArgumentException("Page token id is required.", "tokenId");
            if (ordinal < 0)
                throw new ArgumentOutOfRangeException("ordinal");
            TokenId = tokenId;
            DisplayName = displayName ?? string.Empty;
            Ordinal = ordinal;
        }

        public string TokenId { get; private set; }

        public string DisplayName { get; private set; }

        public int Ordinal { get; private set; }
    }

    public sealed class BatchPrintItem
    {
        public BatchPrintItem(
            long sequence,
            BatchPrintSourceSnapshot source,
            IEnumerable<BatchPrintPageToken> pages,
            string suggestedFileName,
            bool isApproved)
        {
            // Sequence starts at 1; zero or negative is rejected.
            if (sequence < 1)
                throw new ArgumentOutOfRangeException("sequence");
            if (source == null)
                throw new ArgumentNullException("source");
            Sequence = sequence;
            Source = source;
            // Pages are copied into a new list, so null gives an empty collection and later
            // changes to the caller's list do not reach the item.
            Pages = new ReadOnlyCollection<BatchPrintPageToken>(
                new List<BatchPrintPageToken>(pages ?? new BatchPrintPageToken[0]));
            SuggestedFileName = suggestedFileName ?? string.Empty;
            IsApproved = isApproved;
        }

        public long Sequence { get; private set; }

        public BatchPrintSourceSnapshot Source { get; private set; }

        public ReadOnlyCollection<BatchPrintPageToken> Pages { get; private set; }

        public string SuggestedFileName { get; private set; }

        public bool IsApproved { get; private set; }

        /// <summary>
        /// Returns a copy that differs only in IsApproved; the original item is unchanged.
        /// </summary>
        public BatchPrintItem WithApproval(bool approved)
        {
            return new BatchPrintItem(
                Sequence,
                Source,
                Pages,
                SuggestedFileName,
                approved);
        }
    }

    public sealed class DocumentPdfProbeResult
    {
        /// <summary>
        /// Null pages become an empty collection and a null diagnostic an empty string.
        /// </summary>
        public DocumentPdfProbeResult(
            bool isAvailable,
            IEnumerable<BatchPrintPageToken> pages,
            string diagnostic)
        {
            IsAvailable = isAvailable;
            Pages = new ReadOnlyCollection<BatchPrintPageToken>(
                new List<BatchPrintPageToken>(pages ?? new BatchPrintPageToken[0]));
            Diagnostic = diagnostic ?? string.Empty;
        }

        public bool IsAvailable { get; private set; }

        public ReadOnlyCollection<BatchPrintPageToken> Pages { get; private set; }

        public string Diagnostic { get; private set; }
    }

    public sealed class BatchPrintDocumentLoadResult
    {
        /// <summary>
        /// Both sequences are copied into read-only collections; null inputs become empty.
        /// </summary>
        internal BatchPrintDocumentLoadResult(
            IEnumerable<BatchPrintItem> acceptedItems,
            IEnumerable<string> diagnostics)
        {
            AcceptedItems = new ReadOnlyCollection<BatchPrintItem>(
                new List<BatchPrintItem>(acceptedItems ?? new BatchPrintItem[0]));
            Diagnostics = new ReadOnlyCollection<string>(
                new List<string>(diagnostics ?? new string[0]));
        }

        public ReadOnlyCollection<BatchPrintItem> AcceptedItems { get; private set; }

        public ReadOnlyCollection<string> Diagnostics { get; private set; }
    }

    public sealed class BatchPlotAtomicPdfPublisher : IAtomicPdfPublisher
    {
        /// <summary>
        /// Delegates the write to BatchPlotAtomicPdfOutput.Write and returns its result unchanged.
        /// </summary>
        public string Publish(
            string plannedTarget,
            Action<string> writeTemporaryPdf)
        {
            return BatchPlotAtomicPdfOutput.Write(plannedTarget, writeTemporaryPdf);
        }
    }
}
