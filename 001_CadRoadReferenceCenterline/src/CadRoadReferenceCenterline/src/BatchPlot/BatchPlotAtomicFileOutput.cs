/*
 * Produces an output file by having a callback write to a hidden temporary file in the target
 * directory, then moving that file to its final name. Write checks the extension, creates the
 * directory, reserves a temporary name, runs the writer and rejects missing or empty output. It
 * then takes the final path from BatchPlotFileNames.NextAvailablePath and moves the file. On
 * failure the temporary file is deleted; if that cleanup fails too, an IOException carries the
 * original error as its inner exception.
 */
using System;
using System.IO;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public static class BatchPlotAtomicFileOutput
    {
        public static string Write(string plannedTarget, string requiredExtension, Action<string> writeTemporary)
        {
            if (writeTemporary == null) throw new ArgumentNullException("writeTemporary");
            string targetPath = Path.GetFullPath(plannedTarget ?? string.Empty);
            string extension = (requiredExtension ?? string.Empty).Trim();
            // The extension must start with a dot: "pdf" is rejected, while " .pdf " is trimmed to
            // ".pdf" and accepted.
            if (extension.Length == 0 || extension[0] != '.') throw new ArgumentException("A file extension is required.", "requiredExtension");
            // The comparison is case-insensitive, so a target of "A.PDF" passes with ".pdf".
            if (!string.Equals(Path.GetExtension(targetPath), extension, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Planned target extension does not match the export policy.", "plannedTarget");
            string directory = Path.GetDirectoryName(targetPath);
            if (string.IsNullOrEmpty(directory)) throw new ArgumentException("Output directory is invalid.", "plannedTarget");
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's own directory, so the final step is a move
            // within one folder.
            string temporaryPath = CreateTemporary(directory, Path.GetFileNameWithoutExtension(targetPath), extension);
            try
            {
                writeTemporary(temporaryPath);
                // A writer that returns without producing a file, or produces a zero-length one,
                // is treated as failed.
                if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0) throw new IOException("Exporter did not create a non-empty temporary output.");
                // The final name is chosen only after a successful write; callers should use the
                // returned path.
                string finalPath = BatchPlotFileNames.NextAvailablePath(
                    directory,
                    Path.GetFileName(targetPath));
                File.Move(temporaryPath, finalPath);
                return finalPath;
            }
            catch (Exception exception)
            {
                try
                {
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                    // Deletion is checked again because a file that still exists means cleanup
                    // failed.
                    if (File.Exists(temporaryPath)) throw new IOException("Temporary output still exists after cleanup.");
                }
                catch (Exception cleanupException)
                {
                    // Without a cleanup failure, the original exception is rethrown unchanged
                    // below.
                    throw new IOException("Output failed and temporary cleanup also failed: " + cleanupException.Message, exception);
                }
                throw;
            }
        }

        private static string CreateTemporary(string directory, string baseName, string extension)
        {
            // The loop tries up to 100 GUID-based names before giving up with an IOException.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                // For a base name "Sheet1" and ".pdf", a candidate looks like ".Sheet1.<32 hex
                // digits>.batchplot.tmp.pdf", with a leading dot and ending in the required
                // extension.
                string candidate = Path.Combine(directory, "." + baseName + "." + Guid.NewGuid().ToString("N") + ".batchplot.tmp" + extension);
                if (!File.Exists(candidate)) return candidate;
            }
            throw new IOException("Unable to reserve a unique temporary output path.");
        }
    }
}
