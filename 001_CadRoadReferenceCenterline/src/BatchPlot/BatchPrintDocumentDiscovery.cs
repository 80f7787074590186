/*
 * Turns chosen files or a folder tree into a sorted, de-duplicated list of source snapshots, and
 * collects a text diagnostic for each input it rejects. DiscoverFolder walks the folder
 * breadth-first and hands every file it finds to DiscoverFiles. DiscoverFiles checks eligibility,
 * skips repeats and captures each file's size and write time. Recoverable file-system errors
 * become diagnostics, while any other exception propagates. Both entry points return read-only
 * copies built by Result.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Built by BatchPrintDocumentDiscovery.Result, which passes read-only copies of both lists.
    /// </summary>
    public sealed class BatchPrintDocumentDiscoveryResult
    {
        internal BatchPrintDocumentDiscoveryResult(IList<BatchPrintSourceSnapshot> sources, IList<string> diagnostics)
        {
            Sources = sources;
            Diagnostics = diagnostics;
        }

        public IList<BatchPrintSourceSnapshot> Sources { get; private set; }

        public IList<string> Diagnostics { get; private set; }
    }

    public static class BatchPrintDocumentDiscovery
    {
        /// <summary>
        /// Accepted sources come back sorted by full path, while diagnostics keep the order in
        /// which the inputs were met. A null sequence yields an empty result.
        /// </summary>
        public static BatchPrintDocumentDiscoveryResult DiscoverFiles(IEnumerable<string> paths)
        {
            List<BatchPrintSourceSnapshot> accepted = new List<BatchPrintSourceSnapshot>();
            List<string> diagnostics = new List<string>();
            foreach (string rawPath in paths ?? new string[0])
            {
                string fullPath;
                BatchPrintSourceKind kind;
                string diagnostic;
                // A path that is blank, invalid, of an unsupported type or missing adds the
                // diagnostic from TryResolve and is skipped.
                if (!BatchPrintDocumentEligibility.TryResolve(rawPath, out fullPath, out kind, out diagnostic))
                {
                    diagnostics.Add(diagnostic);
                    continue;
                }
                // A path equivalent to one already accepted, differing only in case or a trailing
                // separator, is dropped without a diagnostic.
                if (Contains(accepted, fullPath))
                    continue;
                try
                {
                    // Capture resolves the path again and reads its length and write time; if the
                    // file disappears or becomes unreadable in between, the recoverable exception
                    // becomes a diagnostic.
                    accepted.Add(BatchPrintSourceSnapshot.Capture(fullPath));
                }
                catch (Exception exception)
                {
                    if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception))
                    {
                        throw;
                    }
                    diagnostics.Add(
                        "无法读取输入文件：" + fullPath + "；" + exception.Message);
                }
            }
            // Sorting happens after all captures, so the output order does not depend on the input
            // order.
            accepted.Sort(CompareSources);
            return Result(accepted, diagnostics);
        }

        /// <summary>
        /// A missing or invalid folder returns at once with one diagnostic and no sources.
        /// </summary>
        public static BatchPrintDocumentDiscoveryResult DiscoverFolder(
            string folderPath,
            bool recursive)
        {
            List<string> candidates = new List<string>();
            List<string> diagnostics = new List<string>();
            // Only null or empty is rejected here; a whitespace-only path trims to empty and is
            // left to GetFullPath, whose recoverable failure becomes the invalid-path diagnostic.
            if (string.IsNullOrEmpty(folderPath))
            {
                return Result(
                    new List<BatchPrintSourceSnapshot>(),
                    new[] { "文件夹路径为空。" });
            }

            string fullFolder;
            try
            {
                fullFolder = Path.GetFullPath(folderPath.Trim());
            }
            catch (Exception exception)
            {
                if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception))
                {
                    throw;
                }
                return Result(
                    new List<BatchPrintSourceSnapshot>(),
                    new[] { "文件夹路径无效：" + exception.Message });
            }
            if (!Directory.Exists(fullFolder))
            {
                return Result(
                    new List<BatchPrintSourceSnapshot>(),
                    new[] { "文件夹不存在：" + fullFolder });
            }

            // Breadth-first walk; visited keeps a folder path, compared ignoring case, from being
            // read twice.
            Queue<string> queue = new Queue<string>();
            HashSet<string> visited = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            queue.Enqueue(fullFolder);
            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                if (!visited.Add(current))
                    continue;
                try
                {
                    // Every file is a candidate whatever its extension, so each unsupported file
                    // later adds its own diagnostic in DiscoverFiles.
                    foreach (string file in Directory.GetFiles(current))
                        candidates.Add(file);
                    // Without recursive, only the top folder's own files are listed.
                    if (recursive)
                    {
                        foreach (string child in Directory.GetDirectories(current))
                            queue.Enqueue(child);
                    }
                }
                catch (Exception exception)
                {
                    if (!BatchPrintDocumentEligibility.IsRecoverableFileException(exception))
                    {
                        throw;
                    }
                    // An unreadable folder is reported and skipped, and the rest of the walk
                    // continues.
                    diagnostics.Add("已隔离无法读取的文件夹：" + current + "；" + exception.Message);
                }
            }
            // Folder diagnostics come first, followed by those from filtering the files.
            BatchPrintDocumentDiscoveryResult filtered = DiscoverFiles(candidates);
            foreach (string diagnostic in filtered.Diagnostics)
                diagnostics.Add(diagnostic);
            return Result(new List<BatchPrintSourceSnapshot>(filtered.Sources), diagnostics);
        }

        private static int CompareSources(
            BatchPrintSourceSnapshot x,
            BatchPrintSourceSnapshot y)
        {
            // Ordinal ignore-case ordering, matching the case-insensitive duplicate check.
            return StringComparer.OrdinalIgnoreCase.Compare(x.FullPath, y.FullPath);
        }

        private static bool Contains(
            IEnumerable<BatchPrintSourceSnapshot> sources,
            string path)
        {
            foreach (BatchPrintSourceSnapshot item in sources)
            {
                // Null entries are skipped.
                if (item != null && BatchPlotPathKey.AreEquivalent(item.FullPath, path))
                    return true;
            }
            return false;
        }

        private static BatchPrintDocumentDiscoveryResult Result(
            IList<BatchPrintSourceSnapshot> sources,
            IEnumerable<string> diagnostics)
        {
            // Inputs are copied, so later changes to the caller's lists do not show in the result.
            return new BatchPrintDocumentDiscoveryResult(
                new List<BatchPrintSourceSnapshot>(sources).AsReadOnly(),
                new List<string>(diagnostics).AsReadOnly());
        }
    }
}
