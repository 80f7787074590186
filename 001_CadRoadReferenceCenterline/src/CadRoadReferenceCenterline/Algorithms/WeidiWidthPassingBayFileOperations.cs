/*
 * Extends the service to modify a width file and a station file together as a pair. Each file is
 * read, detected and transformed separately, and then both are committed in two phases. In the
 * first phase all reading, fingerprint, encoding, analysis and transform checks run, and any
 * failure leaves both files unchanged. In the second phase both temporary files are written and
 * verified, both backups are created, the sources are checked once more, and the two files are
 * replaced. If a replace fails, each source that changed is restored. File system calls go through
 * IWeidiPassingBayFileOperations, and the public overloads supply
 * PhysicalWeidiPassingBayFileOperations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CadRoadReferenceCenterline.Algorithms
{
    public static partial class WeidiPassingBayFileService
    {
        /// <summary>
        /// Public entry point that previews the pair against the real file system.
        /// </summary>
        public static WeidiPassingBayFileSetPreflightResult PreviewExistingFiles(
            string widPath,
            string staPath,
            IList<WeidiPassingBayRequest> requests)
        {
            return PreviewExistingFiles(widPath, staPath, requests, new PhysicalWeidiPassingBayFileOperations());
        }

        /// <summary>
        /// Resolves the pair, then checks the width file and the station file in that order.
        /// Fingerprints of both files are included in every result produced after both files were
        /// read, so the caller can pass them on to ModifyExistingFiles. Exceptions thrown while
        /// reading or checking become a failed preflight result.
        /// </summary>
        internal static WeidiPassingBayFileSetPreflightResult PreviewExistingFiles(
            string widPath,
            string staPath,
            IList<WeidiPassingBayRequest> requests,
            IWeidiPassingBayFileOperations operations)
        {
            string widFullPath;
            string staFullPath;
            string diagnostic;
            if (!TryResolvePair(widPath, staPath, operations, out widFullPath, out staFullPath, out diagnostic))
                return PairPreflightFailure(diagnostic, widFullPath, staFullPath);

            try
            {
                byte[] widBytes = operations.ReadAllBytes(widFullPath);
                byte[] staBytes = operations.ReadAllBytes(staFullPath);
                Encoding widEncoding;
                Encoding staEncoding;
                int widPreambleLength;
                int staPreambleLength;
                // Short-circuit evaluation means the station encoding is examined only if the
                // width encoding was detected. Either failure leaves its reason in diagnostic.
                if (!TryDetectEncoding(widBytes, out widEncoding, out widPreambleLength, out diagnostic)
                    || !TryDetectEncoding(staBytes, out staEncoding, out staPreambleLength, out diagnostic))
                {
                    return PairPreflightFailure(diagnostic, widFullPath, staFullPath);
                }

                string widSource = widEncoding.GetString(widBytes, widPreambleLength, widBytes.Length - widPreambleLength);
                string staSource = staEncoding.GetString(staBytes, staPreambleLength, staBytes.Length - staPreambleLength);

                WeidiWidthVariationAnalysisResult widAnalysis =
                    WeidiWidthPassingBayTransformer.AnalyzeWidthVariations(widSource, requests);
                // A failed width analysis returns before the station file is transformed, so
                // StaTransform is null in that result.
                if (!widAnalysis.IsSuccess)
                {
                    return new WeidiPassingBayFileSetPreflightResult(
                        false,
                        widAnalysis.Diagnostic,
                        widFullPath,
                        staFullPath,
                        ComputeFingerprint(widBytes),
                        ComputeFingerprint(staBytes),
                        widAnalysis,
                        null);
                }

                // The station transform runs on the same requests, so a preview reports problems
                // in either file before anything is written.
                WeidiStationTransformResult staTransform = WeidiStationFileTransformer.Transform(staSource, requests);
                if (!staTransform.Success)
                {
                    return new WeidiPassingBayFileSetPreflightResult(
                        false,
                        staTransform.Diagnostic,
                        widFullPath,
                        staFullPath,
                        ComputeFingerprint(widBytes),
                        ComputeFingerprint(staBytes),
                        widAnalysis,
                        staTransform);
                }

                // Warnings are not checked here. They are reported through the result's Warnings
                // property for the caller to confirm.
                return new WeidiPassingBayFileSetPreflightResult(
                    true,
                    string.Empty,
                    widFullPath,
                    staFullPath,
                    ComputeFingerprint(widBytes),
                    ComputeFingerprint(staBytes),
                    widAnalysis,
                    staTransform);
            }
            catch (Exception exception)
            {
                return PairPreflightFailure("读取 WID/STA 预检失败：" + exception.Message, widFullPath, staFullPath);
            }
        }

        /// <summary>
        /// Public entry point that modifies the pair on the real file system. Blank fingerprints
        /// skip the staleness check, as in the single-file method.
        /// </summary>
        public static WeidiPassingBayFileSetResult ModifyExistingFiles(
            string widPath,
            string staPath,
            IList<WeidiPassingBayRequest> requests,
            string expectedWidFingerprint,
            string expectedStaFingerprint,
            bool approveWidthVariationWarnings)
        {
            return ModifyExistingFiles(
                widPath,
                staPath,
                requests,
                expectedWidFingerprint,
                expectedStaFingerprint,
                approveWidthVariationWarnings,
                new PhysicalWeidiPassingBayFileOperations());
        }

        /// <summary>
        /// The first try block checks everything without writing. The second writes, verifies,
        /// backs up and replaces, and keeps replacementStarted, so that its catch block knows
        /// whether to restore the sources or only to delete the new backups. The temporary files
        /// are always removed in finally.
        /// </summary>
        internal static WeidiPassingBayFileSetResult ModifyExistingFiles(
            string widPath,
            string staPath,
            IList<WeidiPassingBayRequest> requests,
            string expectedWidFingerprint,
            string expectedStaFingerprint,
            bool approveWidthVariationWarnings,
            IWeidiPassingBayFileOperations operations)
        {
            string widFullPath;
            string staFullPath;
            string diagnostic;
            if (!TryResolvePair(widPath, staPath, operations, out widFullPath, out staFullPath, out diagnostic))
                return PairFailure(diagnostic, widFullPath, staFullPath);

            byte[] widBytes;
            byte[] staBytes;
            Encoding widEncoding;
            Encoding staEncoding;
            int widPreambleLength;
            int staPreambleLength;
            WeidiWidthVariationAnalysisResult widAnalysis;
            WeidiStationTransformResult staTransform;
            try
            {
                widBytes = operations.ReadAllBytes(widFullPath);
                staBytes = operations.ReadAllBytes(staFullPath);
                // Both fingerprints must match. A change to either file aborts the operation for
                // both.
                if (!FingerprintMatches(widBytes, expectedWidFingerprint)
                    || !FingerprintMatches(staBytes, expectedStaFingerprint))
                {
                    return PairFailure(
                        "预检后源 WID 或 STA 已发生变化；请重新检查并确认，两文件均未修改。",
                        widFullPath,
                        staFullPath);
                }

                if (!TryDetectEncoding(widBytes, out widEncoding, out widPreambleLength, out diagnostic)
                    || !TryDetectEncoding(staBytes, out staEncoding, out staPreambleLength, out diagnostic))
                {
                    return PairFailure(diagnostic, widFullPath, staFullPath);
                }

                string widSource = widEncoding.GetString(widBytes, widPreambleLength, widBytes.Length - widPreambleLength);
                string staSource = staEncoding.GetString(staBytes, staPreambleLength, staBytes.Length - staPreambleLength);

                widAnalysis = WeidiWidthPassingBayTransformer.AnalyzeWidthVariations(widSource, requests);
                if (!widAnalysis.IsSuccess)
                    return PairFailure(widAnalysis.Diagnostic, widFullPath, staFullPath, null, null, widAnalysis.Transform);
                // Warnings need explicit approval. Without it nothing is written, and the width
                // transform is returned for inspection.
                if (widAnalysis.Warnings.Count > 0 && !approveWidthVariationWarnings)
                {
                    return PairFailure(
                        "错车道疑似与同侧已有宽度渐变重叠，尚未获得用户明确确认；两文件均未修改。",
                        widFullPath,
                        staFullPath,
                        widTransform: widAnalysis.Transform);
                }

                staTransform = WeidiStationFileTransformer.Transform(staSource, requests);
                if (!staTransform.Success)
                    return PairFailure(staTransform.Diagnostic, widFullPath, staFullPath, null, null, widAnalysis.Transform, staTransform);
            }
            catch (Exception exception)
            {
                // An exception anywhere in the first phase means nothing was written, so no
                // restore or cleanup is needed.
                return PairFailure("WID/STA 全部预检失败：" + exception.Message, widFullPath, staFullPath);
            }

            // widAnalysis and staTransform are assigned on every path that reaches here, because
            // each failure in the first phase returns early.
            byte[] widOutput = Encode(widEncoding, widAnalysis.Transform.Content);
            byte[] staOutput = Encode(staEncoding, staTransform.Content);
            string widTemporaryPath = TemporaryPath(widFullPath);
            string staTemporaryPath = TemporaryPath(staFullPath);
            string widBackupPath = null;
            string staBackupPath = null;
            // This flag decides recovery. While it is false, the sources have not been touched and
            // only new backups need removing.
            bool replacementStarted = false;
            try
            {
                // Both temporary files are written before either is verified. A failure in either
                // throws into the catch block below.
                operations.WriteNewAndFlush(widTemporaryPath, widOutput);
                operations.WriteNewAndFlush(staTemporaryPath, staOutput);
                // The flag selects the validator: true re-parses the file as width content, false
                // as station content.
                VerifyTemporary(widTemporaryPath, widOutput, widEncoding, true, operations);
                VerifyTemporary(staTemporaryPath, staOutput, staEncoding, false, operations);

                // A backup of each source is created from the bytes read in the first phase, not
                // by copying the current file.
                widBackupPath = CreatePairBackup(widFullPath, widBytes, operations);
                staBackupPath = CreatePairBackup(staFullPath, staBytes, operations);

                // The sources are compared again with the bytes that were checked, just before the
                // commit. If either has changed since it was read, both new backups are deleted
                // and nothing is replaced.
                if (!FileMatches(operations, widFullPath, widBytes) || !FileMatches(operations, staFullPath, staBytes))
                {
                    SafeDelete(operations, widBackupPath);
                    SafeDelete(operations, staBackupPath);
                    widBackupPath = null;
                    staBackupPath = null;
                    return PairFailure(
                        "提交前发现源 WID 或 STA 已发生变化；两文件均未修改。",
                        widFullPath,
                        staFullPath,
                        widTransform: widAnalysis.Transform,
                        staTransform: staTransform);
                }

                // The flag is set before the first replace, so a failure inside the width replace
                // already triggers restoring both files.
                replacementStarted = true;
                operations.Replace(widTemporaryPath, widFullPath, widBytes);
                // The pair is not committed atomically: if this station replace fails, the width
                // file has already changed and the catch block restores it.
                operations.Replace(staTemporaryPath, staFullPath, staBytes);

                // A mismatch after replacing is turned into an exception, so it takes the same
                // restore path as a failed replace.
                if (!FileMatches(operations, widFullPath, widOutput) || !FileMatches(operations, staFullPath, staOutput))
                    throw new IOException("替换后最终字节验证失败。");

                return new WeidiPassingBayFileSetResult(
                    true,
                    string.Empty,
                    widFullPath,
                    staFullPath,
                    widBackupPath,
                    staBackupPath,
                    widAnalysis.Transform,
                    staTransform);
            }
            catch (Exception exception)
            {
                // Restore errors are collected instead of thrown, so both files get a restore
                // attempt, and the message can tell whether recovery was complete.
                var errors = new List<string>();
                if (replacementStarted)
                {
                    // RestoreIfNeeded skips a file that still holds its original bytes. If the
                    // width replace failed, for example, the station file is left alone.
                    RestoreIfNeeded(operations, widFullPath, widBytes, "WID", errors);
                    RestoreIfNeeded(operations, staFullPath, staBytes, "STA", errors);
                }
                else
                {
                    // No source was touched, so the backups made in this attempt are removed and
                    // the result reports no backup paths.
                    SafeDelete(operations, widBackupPath);
                    SafeDelete(operations, staBackupPath);
                    widBackupPath = null;
                    staBackupPath = null;
                }

                // Backup paths appear in the message only when recovery was incomplete. A backup
                // never created is shown with the marker text.
                string message = errors.Count == 0
                    ? "WID/STA 修改失败，两个源文件已保持或恢复：" + exception.Message
                    : "WID/STA 修改失败且自动恢复不完整：" + exception.Message + "；" + string.Join("；", errors.ToArray())
                      + "。原数据仍保存在已创建的备份中。WID 备份：" + (widBackupPath ?? "未创建")
                      + "；STA 备份：" + (staBackupPath ?? "未创建") + "。";
                return PairFailure(
                    message,
                    widFullPath,
                    staFullPath,
                    widBackupPath,
                    staBackupPath,
                    widAnalysis.Transform,
                    staTransform);
            }
            finally
            {
                // Both temporary files are deleted on every exit. SafeDelete ignores a file that
                // was already moved away by a replace.
                SafeDelete(operations, widTemporaryPath);
                SafeDelete(operations, staTemporaryPath);
            }
        }

        /// <summary>
        /// Checks run in this order: both paths non-blank, both resolvable, both existing, correct
        /// extensions, then distinct files. The first failure returns false with its diagnostic.
        /// Until resolution succeeds, the out paths hold the raw input, with null turned into an
        /// empty string.
        /// </summary>
        private static bool TryResolvePair(
            string widPath,
            string staPath,
            IWeidiPassingBayFileOperations operations,
            out string widFullPath,
            out string staFullPath,
            out string diagnostic)
        {
            widFullPath = widPath ?? string.Empty;
            staFullPath = staPath ?? string.Empty;
            diagnostic = string.Empty;
            if (widFullPath.Trim().Length == 0)
            {
                diagnostic = "纬地宽度文件路径不能为空。";
                return false;
            }
            if (staFullPath.Trim().Length == 0)
            {
                diagnostic = "已选择修改纬地桩号文件，请先显式选择现有 *.sta。";
                return false;
            }
            // Exceptions from resolving an invalid path are turned into a diagnostic instead of
            // being thrown.
            try
            {
                widFullPath = operations.GetFullPath(widFullPath);
                staFullPath = operations.GetFullPath(staFullPath);
            }
            catch (Exception exception)
            {
                diagnostic = "WID/STA 路径无效：" + exception.Message;
                return false;
            }
            if (!operations.Exists(widFullPath))
            {
                diagnostic = "纬地宽度源文件不存在。";
                return false;
            }
            if (!operations.Exists(staFullPath))
            {
                diagnostic = "纬地桩号源文件不存在。";
                return false;
            }
            if (!string.Equals(Path.GetExtension(widFullPath), ".wid", StringComparison.OrdinalIgnoreCase))
            {
                diagnostic = "只能选择现有的 *.wid 纬地宽度文件。";
                return false;
            }
            if (!string.Equals(Path.GetExtension(staFullPath), ".sta", StringComparison.OrdinalIgnoreCase))
            {
                diagnostic = "只能选择现有的 *.sta 纬地桩号文件。";
                return false;
            }
            // The comparison ignores case. A pair that the extension checks let through would have
            // different extensions and so cannot reach this check as the same file.
            if (string.Equals(widFullPath, staFullPath, StringComparison.OrdinalIgnoreCase))
            {
                diagnostic = "WID 与 STA 必须是两个不同的文件。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throws an IOException instead of returning a result, so a bad temporary file aborts the
        /// second phase through the shared catch block.
        /// </summary>
        private static void VerifyTemporary(
            string temporaryPath,
            byte[] expected,
            Encoding encoding,
            bool isWid,
            IWeidiPassingBayFileOperations operations)
        {
            byte[] actual = operations.ReadAllBytes(temporaryPath);
            // The byte comparison runs before re-parsing, so a truncated write is reported as a
            // write mismatch and not as a parse error.
            if (!ByteArraysEqual(expected, actual))
                throw new IOException("临时文件写入字节验证不一致。");

            int preambleLength = encoding.GetPreamble().Length;
            string content = encoding.GetString(actual, preambleLength, actual.Length - preambleLength);
            if (isWid)
            {
                var validation = WeidiWidthPassingBayTransformer.Validate(content);
                if (!validation.IsSuccess)
                    throw new IOException("WID 临时文件复验失败：" + validation.Diagnostic);
            }
            else
            {
                var validation = WeidiStationFileTransformer.Validate(content);
                if (!validation.Success)
                    throw new IOException("STA 临时文件复验失败：" + validation.Diagnostic);
            }
        }

        /// <summary>
        /// Names the backup from the base name, a fixed marker and the clock in operations.Now, and
        /// keeps the source's own extension. A collision is retried with "_1" up to "_999".
        /// </summary>
        private static string CreatePairBackup(
            string sourcePath,
            byte[] originalBytes,
            IWeidiPassingBayFileOperations operations)
        {
            string directory = Path.GetDirectoryName(sourcePath);
            string extension = Path.GetExtension(sourcePath);
            string baseName = Path.GetFileNameWithoutExtension(sourcePath) + "_修改前备份_" + operations.Now.ToString("yyyyMMdd_HHmmssfff");
            for (int index = 0; index < 1000; index++)
            {
                string candidateName = baseName + (index == 0 ? string.Empty : "_" + index.ToString()) + extension;
                string candidatePath = Path.Combine(directory, candidateName);
                try
                {
                    operations.WriteNewAndFlush(candidatePath, originalBytes);
                    return candidatePath;
                }
                catch (IOException)
                {
                    // Only an IOException for a candidate that now exists is treated as a
                    // collision. Any other I/O failure is rethrown.
                    if (!operations.Exists(candidatePath))
                        throw;
                }
            }
            throw new IOException("无法创建唯一的同扩展名时间戳备份文件名。");
        }

        /// <summary>
        /// Restores a source only if it differs from its original bytes, then verifies the result.
        /// A failed or unverified restore is added to errors under its label and not thrown.
        /// </summary>
        private static void RestoreIfNeeded(
            IWeidiPassingBayFileOperations operations,
            string sourcePath,
            byte[] originalBytes,
            string label,
            IList<string> errors)
        {
            if (FileMatches(operations, sourcePath, originalBytes))
                return;
            try
            {
                operations.Restore(sourcePath, originalBytes);
                if (!FileMatches(operations, sourcePath, originalBytes))
                    errors.Add(label + " 恢复后字节验证失败");
            }
            catch (Exception exception)
            {
                errors.Add(label + " 恢复失败：" + exception.Message);
            }
        }

        /// <summary>
        /// Returns true when no fingerprint is given. Otherwise it compares the SHA-256 hex of the
        /// bytes, ignoring case.
        /// </summary>
        private static bool FingerprintMatches(byte[] bytes, string expectedFingerprint)
        {
            return expectedFingerprint == null
                || expectedFingerprint.Trim().Length == 0
                || string.Equals(ComputeFingerprint(bytes), expectedFingerprint, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any exception, such as a locked file, counts as "does not match".
        /// </summary>
        private static bool FileMatches(IWeidiPassingBayFileOperations operations, string path, byte[] expected)
        {
            try
            {
                return operations.Exists(path) && ByteArraysEqual(operations.ReadAllBytes(path), expected);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Produces a hidden-style name next to the source. For "road.sta" that is ".road.sta.tmp-"
        /// followed by 32 hex digits, so replacing stays within one directory.
        /// </summary>
        private static string TemporaryPath(string sourcePath)
        {
            return Path.Combine(
                Path.GetDirectoryName(sourcePath),
                "." + Path.GetFileName(sourcePath) + ".tmp-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Cleanup must not replace the exception or result already being returned, so errors are
        /// swallowed and a null path is ignored.
        /// </summary>
        private static void SafeDelete(IWeidiPassingBayFileOperations operations, string path)
        {
            try
            {
                if (path != null)
                    operations.Delete(path);
            }
            catch
            {
                // Preserve the first failure/result.
            }
        }

        /// <summary>
        /// Before reading there are no fingerprints, analysis or transform, so these are left empty
        /// or null.
        /// </summary>
        private static WeidiPassingBayFileSetPreflightResult PairPreflightFailure(string diagnostic, string widPath, string staPath)
        {
            return new WeidiPassingBayFileSetPreflightResult(
                false,
                diagnostic,
                widPath,
                staPath,
                string.Empty,
                string.Empty,
                null,
                null);
        }

        /// <summary>
        /// The optional parameters let the early checks report only a diagnostic, while later
        /// failures also carry the backup paths and the transforms.
        /// </summary>
        private static WeidiPassingBayFileSetResult PairFailure(
            string diagnostic,
            string widPath,
            string staPath,
            string widBackupPath = null,
            string staBackupPath = null,
            WeidiPassingBayTransformResult widTransform = null,
            WeidiStationTransformResult staTransform = null)
        {
            return new WeidiPassingBayFileSetResult(
                false,
                diagnostic,
                widPath,
                staPath,
                widBackupPath,
                staBackupPath,
                widTransform,
                staTransform);
        }
    }

    /// <summary>
    /// Preflight outcome for the pair. Null strings are stored as empty, while WidAnalysis and
    /// StaTransform stay null when that step was never reached.
    /// </summary>
    public sealed class WeidiPassingBayFileSetPreflightResult
    {
        internal WeidiPassingBayFileSetPreflightResult(
            bool success,
            string diagnostic,
            string widPath,
            string staPath,
            string widFingerprint,
            string staFingerprint,
            WeidiWidthVariationAnalysisResult widAnalysis,
            WeidiStationTransformResult staTransform)
        {
            Success = success;
            Diagnostic = diagnostic ?? string.Empty;
            WidPath = widPath ?? string.Empty;
            StaPath = staPath ?? string.Empty;
            WidFingerprint = widFingerprint ?? string.Empty;
            StaFingerprint = staFingerprint ?? string.Empty;
            WidAnalysis = widAnalysis;
            StaTransform = staTransform;
        }

        public bool Success { get; private set; }
        public string Diagnostic { get; private set; }
        public string WidPath { get; private set; }
        public string StaPath { get; private set; }
        public string WidFingerprint { get; private set; }
        public string StaFingerprint { get; private set; }
        public WeidiWidthVariationAnalysisResult WidAnalysis { get; private set; }
        public WeidiStationTransformResult StaTransform { get; private set; }
        /// <summary>
        /// Returns an empty array when no width analysis exists, so callers can enumerate warnings
        /// without a null check.
        /// </summary>
        public IList<WeidiWidthVariationWarning> Warnings => WidAnalysis == null
            ? (IList<WeidiWidthVariationWarning>)new WeidiWidthVariationWarning[0]
            : WidAnalysis.Warnings;
    }

    /// <summary>
    /// Outcome of modifying the pair. A null backup path is stored as an empty string, so an empty
    /// path means no backup was kept.
    /// </summary>
    public sealed class WeidiPassingBayFileSetResult
    {
        internal WeidiPassingBayFileSetResult(
            bool success,
            string diagnostic,
            string widPath,
            string staPath,
            string widBackupPath,
            string staBackupPath,
            WeidiPassingBayTransformResult widTransform,
            WeidiStationTransformResult staTransform)
        {
            Success = success;
            Diagnostic = diagnostic ?? string.Empty;
            WidPath = widPath ?? string.Empty;
            StaPath = staPath ?? string.Empty;
            WidBackupPath = widBackupPath ?? string.Empty;
            StaBackupPath = staBackupPath ?? string.Empty;
            WidTransform = widTransform;
            StaTransform = staTransform;
        }

        public bool Success { get; private set; }
        public string Diagnostic { get; private set; }
        public string WidPath { get; private set; }
        public string StaPath { get; private set; }
        public string WidBackupPath { get; private set; }
        public string StaBackupPath { get; private set; }
        public WeidiPassingBayTransformResult WidTransform { get; private set; }
        public WeidiStationTransformResult StaTransform { get; private set; }
    }

    /// <summary>
    /// File system implementation used by the public overloads. Its Replace and Restore follow the
    /// same fallback steps as ReplaceWithRecovery and RestoreFromBytes in the single-file service.
    /// </summary>
    internal sealed class PhysicalWeidiPassingBayFileOperations : IWeidiPassingBayFileOperations
    {
        public DateTime Now => DateTime.Now;
        public string GetFullPath(string path) { return Path.GetFullPath(path); }
        public bool Exists(string path) { return File.Exists(path); }
        public byte[] ReadAllBytes(string path) { return File.ReadAllBytes(path); }

        /// <summary>
        /// CreateNew refuses to overwrite an existing path, which the backup naming loop depends on
        /// to detect collisions.
        /// </summary>
        public void WriteNewAndFlush(string path, byte[] bytes)
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Tries File.Replace with no backup file, then falls back to moving the source aside and
        /// the temporary file into place. If that swap fails, the original is moved back or
        /// rewritten from originalBytes, and the first exception is rethrown.
        /// </summary>
        public void Replace(string temporaryPath, string sourcePath, byte[] originalBytes)
        {
            try
            {
                File.Replace(temporaryPath, sourcePath, null);
                return;
            }
            catch (PlatformNotSupportedException)
            {
                // Fall back to the move-based replacement below.
            }
            catch (IOException)
            {
                // Fall back to the move-based replacement below.
            }

            // The GUID makes the set-aside name unique next to the source.
            string rollbackPath = sourcePath + ".recovery-" + Guid.NewGuid().ToString("N");
            File.Move(sourcePath, rollbackPath);
            try
            {
                File.Move(temporaryPath, sourcePath);
                File.Delete(rollbackPath);
            }
            catch
            {
                // Errors during rollback are swallowed so that the rethrow below reports the
                // original failure.
                try
                {
                    if (File.Exists(sourcePath)) File.Delete(sourcePath);
                    if (File.Exists(rollbackPath)) File.Move(rollbackPath, sourcePath);
                    else Restore(sourcePath, originalBytes);
                }
                catch
                {
                    // The caller reports the combined failure.
                }
                throw;
            }
        }

        /// <summary>
        /// Writes the original bytes to a sibling ".restore-" file and then swaps it in. The
        /// finally block removes the sibling if the swap did not consume it.
        /// </summary>
        public void Restore(string sourcePath, byte[] originalBytes)
        {
            string temporaryPath = sourcePath + ".restore-" + Guid.NewGuid().ToString("N");
            WriteNewAndFlush(temporaryPath, originalBytes);
            try
            {
                if (File.Exists(sourcePath))
                {
                    try { File.Replace(temporaryPath, sourcePath, null); return; }
                    catch (PlatformNotSupportedException) { }
                    catch (IOException) { }
                    // Reached only when File.Replace is unsupported or threw an IOException. The
                    // source is deleted so the move onto its path can succeed.
                    File.Delete(sourcePath);
                }
                File.Move(temporaryPath, sourcePath);
            }
            finally
            {
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
                catch { }
            }
        }

        /// <summary>
        /// Deletes only an existing file, so cleanup after a move or a replace that already
        /// consumed the file does not throw.
        /// </summary>
        public void Delete(string path)
        {
            if (path != null && File.Exists(path)) File.Delete(path);
        }
    }

}
