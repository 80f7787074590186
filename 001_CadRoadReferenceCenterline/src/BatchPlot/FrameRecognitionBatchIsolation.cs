/*
 * Runs a caller-supplied recognizer over each drawing path so that one file's failure becomes a
 * Failed result for that file instead of ending the whole batch. RecognizeFiles records a Failed
 * result when the recognizer returns null or throws a non-fatal exception. It rethrows the
 * exception kinds that IsFatal picks out.
 */
using System;
using System.Collections.Generic;

namespace CadRoadReferenceCenterline.BatchPlot
{
    /// <summary>
    /// Isolates per-file recognition failures within a batch.
    /// </summary>
    public static class FrameRecognitionBatchIsolation
    {
        public static IList<FrameRecognitionFileResult> RecognizeFiles(
            IEnumerable<string> drawingPaths,
            Func<string, FrameRecognitionFileResult> recognizeFile)
        {
            if (recognizeFile == null)
            {
                throw new ArgumentNullException("recognizeFile");
            }

            var results = new List<FrameRecognitionFileResult>();
            // A null path sequence counts as empty and yields an empty read-only list; otherwise
            // the results keep input order, with exactly one result per path.
            foreach (var path in drawingPaths ?? new string[0])
            {
                try
                {
                    var result = recognizeFile(path);
                    results.Add(result ?? Failed(
                        path,
                        "单文件识别未返回结果"));
                }
                catch (Exception ex)
                {
                    // Process-level failures such as out-of-memory or a bad image format are
                    // rethrown and stop the batch, because isolating them per file would hide a
                    // broken process.
                    if (IsFatal(ex))
                    {
                        throw;
                    }

                    results.Add(Failed(
                        path,
                        "单文件识别异常已隔离: " + ex.Message));
                }
            }

            return results.AsReadOnly();
        }

        /// <summary>
        /// A Failed result carries empty candidate and diagnostic arrays, and a null path is
        /// recorded as an empty string.
        /// </summary>
        private static FrameRecognitionFileResult Failed(
            string path,
            string message)
        {
            return new FrameRecognitionFileResult(
                path ?? String.Empty,
                FrameRecognitionFileStatus.Failed,
                message,
                new FrameRecognitionCandidate[0],
                new FrameRecognitionDiagnostic[0]);
        }

        private static bool IsFatal(Exception ex)
        {
            return ex is OutOfMemoryException ||
                   ex is StackOverflowException ||
                   ex is AccessViolationException ||
                   ex is AppDomainUnloadedException ||
                   ex is BadImageFormatException;
        }
    }
}
