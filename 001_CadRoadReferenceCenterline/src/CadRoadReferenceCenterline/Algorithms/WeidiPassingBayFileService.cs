/*
 * Applies passing-bay requests to one existing width text file: it checks the path, detects the
 * file's text encoding, has WeidiWidthPassingBayTransformer analyse and transform the decoded
 * text, and writes the result back. PreviewExistingFile does the read and analysis only and
 * returns a SHA-256 fingerprint of the bytes it saw. ModifyExistingFile can take that fingerprint
 * back and refuses to write if the file has changed since the preview. The write goes to a
 * uniquely named temporary file in the same directory, which is re-read, checked and compared byte
 * for byte. Only then is a timestamped backup created and the source replaced, and any failure
 * after that restores the original bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CadRoadReferenceCenterline.Algorithms
{
    public static partial class WeidiPassingBayFileService
    {
        /// <summary>
        /// Runs the same path, encoding and analysis checks as ModifyExistingFile but never writes.
        /// Once the file has been read, the result carries the fingerprint of the raw bytes, even
        /// when the analysis fails, so the caller can hand it back to ModifyExistingFile.
        /// </summary>
        public static WeidiPassingBayFilePreflightResult PreviewExistingFile(
            string sourcePath,
            IList<WeidiPassingBayRequest> requests)
        {
            // A null, empty or whitespace-only path is rejected before Path.GetFullPath is called.
            if (sourcePath == null || sourcePath.Trim().Length == 0)
                return PreflightFailure("纬地宽度文件路径不能为空。", sourcePath);

            string fullPath = System.IO.Path.GetFullPath(sourcePath);
            if (!System.IO.File.Exists(fullPath))
                return PreflightFailure("纬地宽度源文件不存在。", fullPath);
            // The extension comparison ignores case, so ".WID" is accepted as well as ".wid".
            if (!string.Equals(System.IO.Path.GetExtension(fullPath), ".wid", StringComparison.OrdinalIgnoreCase))
                return PreflightFailure("只能选择现有的 *.wid 纬地宽度文件。", fullPath);

            byte[] bytes = System.IO.File.ReadAllBytes(fullPath);
            System.Text.Encoding encoding;
            int preambleLength;
            string diagnostic;
            // The decoded text starts after the byte-order mark, so the analyser never sees the
            // mark as a character. For a UTF-8 file with a mark, decoding starts at offset 3 and
            // covers Length − 3 bytes.
            if (!TryDetectEncoding(bytes, out encoding, out preambleLength, out diagnostic))
                return PreflightFailure(diagnostic, fullPath);

            // The fingerprint is taken over the whole raw file, byte-order mark included, so
            // re-encoding the same text in another encoding counts as a change.
            WeidiWidthVariationAnalysisResult analysis =
                WeidiWidthPassingBayTransformer.AnalyzeWidthVariations(
                    encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength),
                    requests);
            if (!analysis.IsSuccess)
            {
                return new WeidiPassingBayFilePreflightResult(
                    false,
                    analysis.Diagnostic,
                    fullPath,
                    ComputeFingerprint(bytes),
                    analysis);
            }

            return new WeidiPassingBayFilePreflightResult(
                true,
                string.Empty,
                fullPath,
                ComputeFingerprint(bytes),
                analysis);
        }

        /// <summary>
        /// Passes no fingerprint, so no staleness check is made, and passes false for approval, so
        /// any width-variation warning blocks the write.
        /// </summary>
        public static WeidiPassingBayFileResult ModifyExistingFile(
            string sourcePath,
            IList<WeidiPassingBayRequest> requests)
        {
            return ModifyExistingFile(sourcePath, requests, null, false);
        }

        /// <summary>
        /// The source is changed only after every check passes: the fingerprint, the encoding, the
        /// analysis, the warning approval, re-parsing the temporary file and a byte comparison. The
        /// returned result carries the backup path and the transform on success, and a diagnostic
        /// on failure.
        /// </summary>
        public static WeidiPassingBayFileResult ModifyExistingFile(
            string sourcePath,
            IList<WeidiPassingBayRequest> requests,
            string expectedSourceFingerprint,
            bool approveWidthVariationWarnings)
        {
            if (sourcePath == null || sourcePath.Trim().Length == 0)
                return Failure("纬地宽度文件路径不能为空。", sourcePath, null);

            string fullPath = System.IO.Path.GetFullPath(sourcePath);
            if (!System.IO.File.Exists(fullPath))
                return Failure("纬地宽度源文件不存在。", fullPath, null);
            if (!string.Equals(System.IO.Path.GetExtension(fullPath), ".wid", StringComparison.OrdinalIgnoreCase))
                return Failure("只能选择现有的 *.wid 纬地宽度文件。", fullPath, null);

            byte[] originalBytes = System.IO.File.ReadAllBytes(fullPath);
            string originalFingerprint = ComputeFingerprint(originalBytes);
            // A null or blank expected fingerprint skips this check. The hex comparison ignores
            // case.
            if (expectedSourceFingerprint != null
                && expectedSourceFingerprint.Trim().Length > 0
                && !string.Equals(originalFingerprint, expectedSourceFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                return Failure("预检后源 WID 已发生变化；请重新检查并确认，未修改文件。", fullPath, null);
            }

            Encoding encoding;
            int preambleLength;
            string diagnostic;
            if (!TryDetectEncoding(originalBytes, out encoding, out preambleLength, out diagnostic))
                return Failure(diagnostic, fullPath, null);

            string source = encoding.GetString(originalBytes, preambleLength, originalBytes.Length - preambleLength);
            WeidiWidthVariationAnalysisResult variationAnalysis =
                WeidiWidthPassingBayTransformer.AnalyzeWidthVariations(source, requests);
            // Failures after this point return the analysis transform, so the caller can inspect
            // what the transformer produced even though nothing was written.
            if (!variationAnalysis.IsSuccess)
                return Failure(variationAnalysis.Diagnostic, fullPath, null, variationAnalysis.Transform);
            // Warnings do not fail the analysis, but they still need the caller's explicit
            // approval before the file may be written.
            if (variationAnalysis.Warnings.Count > 0 && !approveWidthVariationWarnings)
            {
                return Failure(
                    "错车道疑似与同侧已有宽度渐变重叠，尚未获得用户明确确认；未修改文件。",
                    fullPath,
                    null,
                    variationAnalysis.Transform);
            }
            WeidiPassingBayTransformResult transform = variationAnalysis.Transform;

            // Re-encoding uses the detected encoding and puts the same byte-order mark back, so
            // the output keeps the source file's encoding.
            byte[] outputBytes = Encode(encoding, transform.Content);
            // The temporary file sits in the same directory as the source, named with a leading
            // dot, the file name and a 32-digit GUID. For "road.wid" that is ".road.wid.tmp-"
            // followed by 32 hex digits. Being in the same directory lets the later replace or
            // move work within one volume.
            string temporaryPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(fullPath),
                "." + System.IO.Path.GetFileName(fullPath) + ".tmp-" + Guid.NewGuid().ToString("N"));
            string backupPath = null;

            try
            {
                WriteNewAndFlush(temporaryPath, outputBytes);
                // The file is read back from disk instead of reusing outputBytes, so the
                // validation checks what was actually stored.
                byte[] writtenBytes = System.IO.File.ReadAllBytes(temporaryPath);
                // The preamble length is taken from the encoding. This matches preambleLength,
                // because Encode wrote exactly that preamble.
                WeidiPassingBayTransformResult temporaryValidation = WeidiWidthPassingBayTransformer.Validate(
                    encoding.GetString(writtenBytes, encoding.GetPreamble().Length, writtenBytes.Length - encoding.GetPreamble().Length));
                if (!temporaryValidation.IsSuccess)
                {
                    TryDelete(temporaryPath);
                    return Failure("临时文件重新解析失败：" + temporaryValidation.Diagnostic + "；源文件保持不变。",
                        fullPath,
                        null,
                        temporaryValidation);
                }
                // Guards against a partial or altered write that still happens to parse.
                if (!ByteArraysEqual(outputBytes, writtenBytes))
                {
                    TryDelete(temporaryPath);
                    return Failure("临时文件写入校验不一致；源文件保持不变。", fullPath, null);
                }

                // The backup is created only after the temporary file has been verified. From this
                // point backupPath is non-null, which is what tells the catch block that the
                // source may have been touched.
                backupPath = CreateTimestampBackup(fullPath, originalBytes);
                // Replaces the source and falls back to a move-based swap that puts the original
                // back if that swap fails.
                ReplaceWithRecovery(temporaryPath, fullPath, backupPath, originalBytes);

                // A final read proves the replaced file holds exactly the new bytes. If it does
                // not, the original bytes are written back and the backup is kept.
                byte[] finalBytes = System.IO.File.ReadAllBytes(fullPath);
                if (!ByteArraysEqual(outputBytes, finalBytes))
                {
                    RestoreFromBytes(fullPath, originalBytes);
                    return Failure("源文件替换后的字节校验失败，已恢复原文件。", fullPath, backupPath);
                }

                return new WeidiPassingBayFileResult(true, string.Empty, fullPath, backupPath, transform);
            }
            catch (Exception exception)
            {
                // The temporary file is removed here and again in finally. TryDelete tolerates a
                // missing file, so removing it twice is harmless.
                TryDelete(temporaryPath);
                // A restore runs only once a backup exists and the source no longer equals the
                // original bytes. Failures before the backup left the source untouched.
                if (backupPath != null && !FileMatches(fullPath, originalBytes))
                {
                    try { RestoreFromBytes(fullPath, originalBytes); }
                    catch (Exception restoreException)
                    {
                        // If the restore also fails, both messages are reported along with the
                        // backup path, which then holds the only intact copy of the original.
                        return Failure("修改失败且自动恢复失败：" + exception.Message + "；恢复错误："
                                       + restoreException.Message + "。原数据仍保存在备份：" + backupPath, fullPath, backupPath);
                    }
                }
                return Failure("修改失败，源文件已保持或恢复为原内容：" + exception.Message, fullPath, backupPath);
            }
            finally
            {
                TryDelete(temporaryPath);
            }
        }

        /// <summary>
        /// Tries File.Replace first with no backup file. If that throws
        /// PlatformNotSupportedException or IOException, it swaps by moving the source aside,
        /// moving the temporary file into place, and then deleting the set-aside copy.
        /// </summary>
        private static void ReplaceWithRecovery(string temporaryPath, string sourcePath, string backupPath, byte[] originalBytes)
        {
            try
            {
                System.IO.File.Replace(temporaryPath, sourcePath, null);
                return;
            }
            catch (PlatformNotSupportedException)
            {
                // Fall back to the recoverable move-based replacement below.
            }
            catch (System.IO.IOException)
            {
                // Try the recoverable move-based replacement below.
            }

            // The rollback name gets a GUID so it cannot collide with an existing file.
            string rollbackPath = sourcePath + ".recovery-" + Guid.NewGuid().ToString("N");
            System.IO.File.Move(sourcePath, rollbackPath);
            try
            {
                System.IO.File.Move(temporaryPath, sourcePath);
                System.IO.File.Delete(rollbackPath);
            }
            catch
            {
                // After a failed swap, whatever is at the source path is removed. The set-aside
                // original is moved back, or, if it is gone, the original bytes are rewritten from
                // memory.
                try
                {
                    if (System.IO.File.Exists(sourcePath))
                        System.IO.File.Delete(sourcePath);
                    if (System.IO.File.Exists(rollbackPath))
                        System.IO.File.Move(rollbackPath, sourcePath);
                    else
                        RestoreFromBytes(sourcePath, originalBytes);
                }
                catch
                {
                    // Caller reports the combined failure and keeps the backup path.
                }
                // The original exception is rethrown even after a successful rollback, so the
                // caller still reports the modification as failed.
                throw;
            }
        }

        /// <summary>
        /// The backup name is the source base name, a fixed marker and a millisecond timestamp,
        /// with the extension ".wid". If that name exists, "_1" up to "_999" is appended. CreateNew
        /// makes each attempt fail instead of overwriting an existing file.
        /// </summary>
        private static string CreateTimestampBackup(string sourcePath, byte[] originalBytes)
        {
            string directory = System.IO.Path.GetDirectoryName(sourcePath);
            string baseName = System.IO.Path.GetFileNameWithoutExtension(sourcePath) + "_修改前备份_"
                              + DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            for (int index = 0; index < 1000; index++)
            {
                string suffix = index == 0 ? string.Empty : "_" + index.ToString();
                string candidate = System.IO.Path.Combine(directory, baseName + suffix + ".wid");
                try
                {
                    WriteNewAndFlush(candidate, originalBytes);
                    return candidate;
                }
                catch (System.IO.IOException)
                {
                    // An IOException is treated as a name collision only if the candidate file
                    // exists. Any other I/O error is rethrown at once.
                    if (!System.IO.File.Exists(candidate))
                        throw;
                }
            }
            throw new System.IO.IOException("无法创建唯一的时间戳备份文件名。");
        }

        /// <summary>
        /// Returns the preamble followed by the encoded text. The preamble is empty for ASCII,
        /// Encoding.Default and UTF-8 detected without a mark, so those files stay without one.
        /// </summary>
        private static byte[] Encode(Encoding encoding, string content)
        {
            byte[] payload = encoding.GetBytes(content);
            byte[] preamble = encoding.GetPreamble();
            byte[] output = new byte[preamble.Length + payload.Length];
            Buffer.BlockCopy(preamble, 0, output, 0, preamble.Length);
            Buffer.BlockCopy(payload, 0, output, preamble.Length, payload.Length);
            return output;
        }

        /// <summary>
        /// FileMode.CreateNew refuses to overwrite an existing path, and FileShare.None keeps other
        /// handles out while the bytes are written and flushed.
        /// </summary>
        private static void WriteNewAndFlush(string path, byte[] bytes)
        {
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        /// <summary>
        /// Writes the bytes to a sibling ".restore-" file first, then replaces the source with it,
        /// or deletes the source and moves the file in. The finally block removes the sibling if it
        /// was never moved.
        /// </summary>
        private static void RestoreFromBytes(string sourcePath, byte[] bytes)
        {
            string temporaryPath = sourcePath + ".restore-" + Guid.NewGuid().ToString("N");
            WriteNewAndFlush(temporaryPath, bytes);
            try
            {
                if (System.IO.File.Exists(sourcePath))
                {
                    try { System.IO.File.Replace(temporaryPath, sourcePath, null); return; }
                    catch (PlatformNotSupportedException) { }
                    catch (System.IO.IOException) { }
                    System.IO.File.Delete(sourcePath);
                }
                System.IO.File.Move(temporaryPath, sourcePath);
            }
            finally
            {
                TryDelete(temporaryPath);
            }
        }

        /// <summary>
        /// Byte-order marks are checked first: UTF-8, then UTF-16 little-endian, then big-endian,
        /// each with a decoder that throws on invalid data. Without a mark, pure ASCII is taken
        /// next, then strict UTF-8, then Encoding.Default, and each of the last two only if
        /// decoding and re-encoding reproduces the bytes exactly.
        /// </summary>
        private static bool TryDetectEncoding(byte[] bytes, out Encoding encoding, out int preambleLength, out string diagnostic)
        {
            encoding = null;
            preambleLength = 0;
            diagnostic = string.Empty;

            if (StartsWith(bytes, new byte[] { 0xEF, 0xBB, 0xBF }))
            {
                encoding = new System.Text.UTF8Encoding(true, true);
                preambleLength = 3;
                return true;
            }
            if (StartsWith(bytes, new byte[] { 0xFF, 0xFE }))
            {
                encoding = new System.Text.UnicodeEncoding(false, true, true);
                preambleLength = 2;
                return true;
            }
            if (StartsWith(bytes, new byte[] { 0xFE, 0xFF }))
            {
                encoding = new System.Text.UnicodeEncoding(true, true, true);
                preambleLength = 2;
                return true;
            }
            // Pure ASCII is picked before UTF-8, and both decode such bytes identically. An empty
            // file also lands here.
            if (AllAscii(bytes))
            {
                encoding = new System.Text.ASCIIEncoding();
                return true;
            }

            // The UTF-8 candidate writes no mark and throws on invalid sequences. A lone 0xC3
            // byte, for example, makes RoundTrips return false.
            Encoding utf8 = new System.Text.UTF8Encoding(false, true);
            if (RoundTrips(bytes, utf8))
            {
                encoding = utf8;
                return true;
            }
            // Used only when strict UTF-8 fails. A byte that the default encoding cannot map back
            // exactly fails the round trip, and detection then gives up.
            Encoding ansi = Encoding.Default;
            if (RoundTrips(bytes, ansi))
            {
                encoding = ansi;
                return true;
            }
            diagnostic = "无法安全识别纬地宽度文件编码；源文件未修改。";
            return false;
        }

        private static bool StartsWith(byte[] source, byte[] prefix)
        {
            if (source.Length < prefix.Length) return false;
            for (int index = 0; index < prefix.Length; index++)
                if (source[index] != prefix[index]) return false;
            return true;
        }

        private static bool AllAscii(byte[] bytes)
        {
            foreach (byte value in bytes)
                if (value > 0x7F) return false;
            return true;
        }

        /// <summary>
        /// A lossless round trip is the acceptance test. Decoder or encoder fallback exceptions
        /// count as a mismatch and are not passed on.
        /// </summary>
        private static bool RoundTrips(byte[] bytes, Encoding encoding)
        {
            try { return ByteArraysEqual(bytes, encoding.GetBytes(encoding.GetString(bytes))); }
            catch (System.Text.DecoderFallbackException) { return false; }
            catch (System.Text.EncoderFallbackException) { return false; }
        }

        private static bool ByteArraysEqual(byte[] first, byte[] second)
        {
            if (first.Length != second.Length) return false;
            for (int index = 0; index < first.Length; index++)
                if (first[index] != second[index]) return false;
            return true;
        }

        /// <summary>
        /// Any read error is reported as "does not match", so the caller goes on to attempt a
        /// restore.
        /// </summary>
        private static bool FileMatches(string path, byte[] expected)
        {
            try { return System.IO.File.Exists(path) && ByteArraysEqual(System.IO.File.ReadAllBytes(path), expected); }
            catch { return false; }
        }

        /// <summary>
        /// Produces 64 uppercase hex characters from the 32-byte SHA-256 hash. Comparisons
        /// elsewhere ignore case.
        /// </summary>
        private static string ComputeFingerprint(byte[] bytes)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(bytes);
                var builder = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                    builder.Append(value.ToString("X2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Best-effort cleanup: a null or missing path is ignored and delete errors are swallowed,
        /// so cleanup never hides the primary result.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (path != null && System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch { }
        }

        private static WeidiPassingBayFileResult Failure(string diagnostic, string sourcePath, string backupPath)
        {
            return Failure(diagnostic, sourcePath, backupPath, null);
        }

        private static WeidiPassingBayFileResult Failure(
            string diagnostic,
            string sourcePath,
            string backupPath,
            WeidiPassingBayTransformResult transform)
        {
            return new WeidiPassingBayFileResult(false, diagnostic, sourcePath, backupPath, transform);
        }

        /// <summary>
        /// Before the file is read there is no fingerprint or analysis, so both are left empty.
        /// </summary>
        private static WeidiPassingBayFilePreflightResult PreflightFailure(string diagnostic, string sourcePath)
        {
            return new WeidiPassingBayFilePreflightResult(false, diagnostic, sourcePath, string.Empty, null);
        }
    }

    /// <summary>
    /// Holds the outcome of a station-file transform. Null content and diagnostic strings are
    /// stored as empty strings.
    /// </summary>
    public sealed class WeidiStationTransformResult
    {
        internal WeidiStationTransformResult(bool success, string content, string diagnostic, int stationCount)
        {
            Success = success;
            Content = content ?? string.Empty;
            Diagnostic = diagnostic ?? string.Empty;
            StationCount = stationCount;
        }

        public bool Success { get; private set; }
        public string Content { get; private set; }
        public string Diagnostic { get; private set; }
        public int StationCount { get; private set; }
    }
}
