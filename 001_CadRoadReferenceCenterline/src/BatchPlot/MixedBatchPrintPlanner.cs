/*
 * Turns approved batch print items and options into ordered output groups, or into validation
 * errors, without calling Office. Build checks everything before producing any group and returns
 * early if anything failed. A result therefore holds either errors and no groups, or groups and no
 * errors. In combined mode every approved item goes into one group that needs a PDF merger.
 * Otherwise each item gets its own group with a unique target path, or an empty path when the
 * export policy sends jobs to an interactive printer queue. OfficeDocumentBatchCoordinator.Execute
 * consumes these results and refuses any plan whose IsSuccess is false.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Plan options for mixed batch print preparation.
    /// </summary>
    public sealed class MixedBatchPrintPlanOptions
    {
        /// <summary>
        /// A value outside the enum, such as a cast integer, is reported as InvalidMode rather than
        /// thrown.
        /// </summary>
        public PdfOutputPlanMode Mode { get; set; }

        /// <summary>
        /// Resolved with Path.GetFullPath; not read at all when the export policy format is
        /// PrinterQueueInteractive.
        /// </summary>
        public string OutputDirectory { get; set; }

        public string FileNamePrefix { get; set; }

        /// <summary>
        /// Read only in OneCombinedFile mode; null or empty falls back to a default name, and
        /// ".pdf" is appended when the extension is missing.
        /// </summary>
        public string CombinedFileName { get; set; }

        /// <summary>
        /// Must be true for OneCombinedFile mode or Build reports PdfMergerUnavailable.
        /// </summary>
        public bool PdfMergerAvailable { get; set; }

        public DocumentExportPolicy ExportPolicy { get; set; }
    }

    /// <summary>
    /// One content-safe output group in a mixed batch print plan.
    /// </summary>
    public sealed class MixedBatchPrintPlanGroup
    {
        /// <summary>
        /// The items list is wrapped, not copied; in combined mode Build passes its own approved
        /// list here.
        /// </summary>
        internal MixedBatchPrintPlanGroup(
            string targetPath,
            IList<BatchPrintItem> items,
            bool requiresPdfMerger)
        {
            TargetPath = targetPath;
            Items = new System.Collections.ObjectModel.ReadOnlyCollection<BatchPrintItem>(items);
            RequiresPdfMerger = requiresPdfMerger;
        }

        public string TargetPath { get; private set; }

        public System.Collections.ObjectModel.ReadOnlyCollection<BatchPrintItem> Items
        {
            get; private set;
        }

        /// <summary>
        /// True only for the single group built in combined mode; the coordinator uses it to choose
        /// between merging and per-file export.
        /// </summary>
        public bool RequiresPdfMerger { get; private set; }
    }

    /// <summary>
    /// A mixed batch planning validation error.
    /// </summary>
    public sealed class MixedBatchPrintPlanError
    {
        internal MixedBatchPrintPlanError(
            MixedBatchPlanErrorCode code,
            string message)
        {
            Code = code;
            Message = message;
        }

        public MixedBatchPlanErrorCode Code { get; private set; }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Deterministic mixed batch print plan.
    /// </summary>
    public sealed class MixedBatchPrintPlanResult
    {
        internal MixedBatchPrintPlanResult(
            IList<MixedBatchPrintPlanGroup> groups,
            IList<MixedBatchPrintPlanError> errors)
        {
            Groups = new System.Collections.ObjectModel
                .ReadOnlyCollection<MixedBatchPrintPlanGroup>(groups);
            Errors = new System.Collections.ObjectModel
                .ReadOnlyCollection<MixedBatchPrintPlanError>(errors);
        }

        public System.Collections.ObjectModel
            .ReadOnlyCollection<MixedBatchPrintPlanGroup> Groups
        {
            get; private set;
        }

        public System.Collections.ObjectModel
            .ReadOnlyCollection<MixedBatchPrintPlanError> Errors
        {
            get; private set;
        }

        /// <summary>
        /// Build returns before creating any group when errors exist, so a successful result is
        /// also the only kind that carries groups.
        /// </summary>
        public bool IsSuccess
        {
            get { return Errors.Count == 0; }
        }
    }

    /// <summary>
    /// Builds deterministic mixed batch output groups without file dialogs or
    /// Office COM calls.
    /// </summary>
    public static class MixedBatchPrintPlanner
    {
        /// <summary>
        /// Validation errors are accumulated rather than returned at the first failure, so the
        /// caller sees every problem at once; only a null options argument throws.
        /// </summary>
        public static MixedBatchPrintPlanResult Build(
            IEnumerable<BatchPrintItem> input,
            MixedBatchPrintPlanOptions options)
        {
            List<MixedBatchPrintPlanGroup> groups =
                new List<MixedBatchPrintPlanGroup>();
            List<MixedBatchPrintPlanError> errors =
                new List<MixedBatchPrintPlanError>();

            // Thrown rather than recorded because every later check reads fields of options.
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (!Enum.IsDefined(typeof(PdfOutputPlanMode), options.Mode))
            {
                errors.Add(Error(
                    MixedBatchPlanErrorCode.InvalidMode,
                    "PDF组织方式无效。"));
            }
            // An interactive printer queue produces no file, so the output directory is neither
            // resolved nor required in that case.
            bool interactivePrinter = options.ExportPolicy != null
                && options.ExportPolicy.Format
                    == DocumentExportFormat.PrinterQueueInteractive;
            string directory = string.Empty;
            try
            {
                if (!interactivePrinter)
                {
                    directory = System.IO.Path.GetFullPath(
                        options.OutputDirectory ?? string.Empty);
                }
            }
            catch (Exception exception)
            {
                // Exceptions that BatchPrintDocumentEligibility.IsRecoverableFileException accepts
                // become InvalidOutputDirectory errors; any other exception propagates out of
                // Build.
                if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception))
                {
                    throw;
                }
                errors.Add(Error(
                    MixedBatchPlanErrorCode.InvalidOutputDirectory,
                    "输出目录无效：" + exception.Message));
            }
            // directory is still empty here when resolution threw, so a failed resolution can add
            // a second InvalidOutputDirectory error beside the first.
            if (!interactivePrinter && directory.Length == 0)
            {
                errors.Add(Error(
                    MixedBatchPlanErrorCode.InvalidOutputDirectory,
                    "输出目录为空。"));
            }
            // Drops null and unapproved items and sorts by Sequence. OrderBy is stable, so equal
            // sequences keep their input order; they are still reported as duplicates below.
            List<BatchPrintItem> approved = (input ?? new BatchPrintItem[0])
                .Where(delegate(BatchPrintItem item)
                {
                    return item != null && item.IsApproved;
                })
                .OrderBy(delegate(BatchPrintItem item)
                {
                    return item.Sequence;
                })
                .ToList();
            if (approved.Count == 0)
            {
                errors.Add(Error(
                    MixedBatchPlanErrorCode.NoApprovedItems,
                    "至少需要一个已自动纳入且未被排除的输出项。"));
            }
            // Each repeat adds its own error: sequences 3, 3, 3 give two DuplicateSequence errors.
            HashSet<long> sequences = new HashSet<long>();
            foreach (BatchPrintItem item in approved)
            {
                // CAD drawings are rejected here because they must go through the CAD execution
                // package, not the Office exporter.
                if (item.Source.SourceKind == BatchPrintSourceKind.CadDrawing)
                {
                    errors.Add(Error(
                        MixedBatchPlanErrorCode.CadItemRequiresCadPlanner,
                        "CAD图框必须继续使用CAD执行包，不能送入Office导出器。"));
                }
                if (!sequences.Add(item.Sequence))
                {
                    errors.Add(Error(
                        MixedBatchPlanErrorCode.DuplicateSequence,
                        "输出项Sequence重复：" + item.Sequence));
                }
                if (item.Pages.Count == 0)
                {
                    errors.Add(Error(
                        MixedBatchPlanErrorCode.EmptyPages,
                        "输出项没有可输出页面：" + item.Source.FullPath));
                }
            }
            if (options.Mode == PdfOutputPlanMode.OneCombinedFile
                && !options.PdfMergerAvailable)
            {
                errors.Add(Error(
                    MixedBatchPlanErrorCode.PdfMergerUnavailable,
                    "全部合并需要已安装并验证的PDF合并器。"));
            }
            // A missing policy is reported under InvalidMode. When a policy exists, combined
            // output is allowed only with PdfFixedFormat, because printer files cannot be merged.
            if (options.ExportPolicy == null)
            {
                errors.Add(Error(
                    MixedBatchPlanErrorCode.InvalidMode,
                    "缺少Office输出策略。"));
            }
            else if (options.Mode == PdfOutputPlanMode.OneCombinedFile
                && options.ExportPolicy.Format
                    != DocumentExportFormat.PdfFixedFormat)
            {
                errors.Add(Error(
                    MixedBatchPlanErrorCode.CombinedPrinterFileUnsupported,
                    "打印机文件（如.fp）只能逐Office文件输出，不能作为PDF合并。"));
            }
            // Returns the still empty group list together with the errors.
            if (errors.Count > 0)
            {
                return new MixedBatchPrintPlanResult(groups, errors);
            }

            if (options.Mode == PdfOutputPlanMode.OneCombinedFile)
            {
                // A name "summary" becomes "summary.pdf", then receives the configured prefix via
                // BatchPlotFileNames.AddPrefix before it is joined to the directory.
                string name = string.IsNullOrEmpty(options.CombinedFileName)
                    ? "批量输出.pdf"
                    : EnsureExtension(options.CombinedFileName, ".pdf");
                // The whole approved list, in Sequence order, forms one group flagged as needing
                // the merger.
                groups.Add(new MixedBatchPrintPlanGroup(
                    System.IO.Path.Combine(
                        directory,
                        BatchPlotFileNames.AddPrefix(name, options.FileNamePrefix)),
                    approved,
                    true));
                return new MixedBatchPrintPlanResult(groups, errors);
            }

            // Compared case-insensitively so that "A.pdf" and "a.PDF", which name the same file on
            // Windows, count as a collision.
            HashSet<string> targets = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (BatchPrintItem item in approved)
            {
                // Falls back to the source file name without its extension when no suggested name
                // is given.
                string baseName = string.IsNullOrEmpty(item.SuggestedFileName)
                    ? System.IO.Path.GetFileNameWithoutExtension(
                        item.Source.FullPath)
                    : item.SuggestedFileName;
                string extension = options.ExportPolicy.OutputExtension;
                // In interactive printer mode every target is empty, and the uniqueness loop below
                // is skipped.
                string target = interactivePrinter ? string.Empty : System.IO.Path.Combine(
                        directory,
                        BatchPlotFileNames.AddPrefix(
                            EnsureExtension(baseName, extension),
                            options.FileNamePrefix));
                // Starts at suffix 2. Two items with base name "A" and extension ".pdf" give
                // "A.pdf" for the first; the second collides and becomes "A_2.pdf". A third would
                // try "A_2.pdf" again before getting "A_3.pdf".
                for (int index = 2; !interactivePrinter && !targets.Add(target); index++)
                {
                    target = System.IO.Path.Combine(
                        directory,
                        BatchPlotFileNames.AddPrefix(
                            EnsureExtension(baseName + "_" + index, extension),
                            options.FileNamePrefix));
                }
                groups.Add(new MixedBatchPrintPlanGroup(
                    target,
                    new List<BatchPrintItem> { item },
                    false));
            }
            return new MixedBatchPrintPlanResult(groups, errors);
        }

        /// <summary>
        /// The comparison ignores case, so "plan.PDF" is kept as it is, while "plan.docx" becomes
        /// "plan.docx.pdf".
        /// </summary>
        private static string EnsureExtension(
            string name,
            string extension)
        {
            if (!string.Equals(
                    System.IO.Path.GetExtension(name),
                    extension,
                    StringComparison.OrdinalIgnoreCase))
            {
                return name + extension;
            }
            return name;
        }

        private static MixedBatchPrintPlanError Error(
            MixedBatchPlanErrorCode code,
            string message)
        {
            return new MixedBatchPrintPlanError(code, message);
        }
    }
}
