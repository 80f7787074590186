/*
 * Appends one-line diagnostic records about Office runtime detection and the Word and Excel probes
 * to a per-user log file. The three public methods build name=value pairs and hand them to Write.
 * Write adds a marker and a local timestamp and appends the line under a lock, swallowing any
 * failure. Pair flattens each value so that a record stays on one line and its "; " separators
 * stay unambiguous.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    public static class OfficeRuntimeTrace
    {
        /// <summary>
        /// Serializes appends from threads within this process only.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// A null exception gives empty type and message fields; a null path gives an empty
        /// extension.
        /// </summary>
        public static void WriteRuntime(
            string filePath,
            string detectedType,
            string providerName,
            bool providerAvailable,
            string failureStage,
            Exception exception)
        {
            Write("OFFICE-RUNTIME", new[]
            {
                Pair("HostProcess", Process.GetCurrentProcess().ProcessName),
                Pair("AssemblyLocation", Assembly.GetExecutingAssembly().Location),
                Pair("FilePath", filePath),
                Pair("Extension", Path.GetExtension(filePath ?? string.Empty)),
                Pair("DetectedType", detectedType),
                Pair("ProviderName", providerName),
                Pair("ProviderAvailable", providerAvailable ? "true" : "false"),
                Pair("FailureStage", failureStage),
                Pair("ExceptionType", exception == null ? string.Empty : exception.GetType().FullName),
                Pair("ExceptionMessage", exception == null ? string.Empty : exception.Message)
            });
        }

        /// <summary>
        /// The probe name is recorded as fixed text; pageCount is formatted with the current
        /// culture.
        /// </summary>
        public static void WriteWordProbe(
            string filePath,
            bool progIdFound,
            bool applicationCreated,
            bool documentOpened,
            int pageCount,
            bool success,
            string stage,
            Exception exception)
        {
            Write("WORD-PROBE", new[]
            {
                Pair("File", filePath),
                Pair("ProgId", "Word.Application"),
                Pair("ProgIdFound", progIdFound ? "true" : "false"),
                Pair("ApplicationCreated", applicationCreated ? "true" : "false"),
                Pair("DocumentOpened", documentOpened ? "true" : "false"),
                Pair("PageCount", pageCount.ToString()),
                Pair("Success", success ? "true" : "false"),
                Pair("FailureStage", stage),
                Pair("ExceptionType", exception == null ? string.Empty : exception.GetType().FullName),
                Pair("ExceptionMessage", exception == null ? string.Empty : exception.Message)
            });
        }

        public static void WriteExcelProbe(
            string filePath,
            bool progIdFound,
            bool applicationCreated,
            bool workbookOpened,
            int worksheetCount,
            bool success,
            string stage,
            Exception exception)
        {
            Write("EXCEL-PROBE", new[]
            {
                Pair("File", filePath),
                Pair("ProgId", "Excel.Application"),
                Pair("ProgIdFound", progIdFound ? "true" : "false"),
                Pair("ApplicationCreated", applicationCreated ? "true" : "false"),
                Pair("WorkbookOpened", workbookOpened ? "true" : "false"),
                Pair("WorksheetCount", worksheetCount.ToString()),
                Pair("Success", success ? "true" : "false"),
                Pair("FailureStage", stage),
                Pair("ExceptionType", exception == null ? string.Empty : exception.GetType().FullName),
                Pair("ExceptionMessage", exception == null ? string.Empty : exception.Message)
            });
        }

        /// <summary>
        /// The log lives under LocalApplicationData in
        /// CadRoadReferenceCenterline\logs\office-runtime.log. CreateDirectory does nothing when
        /// the folder already exists.
        /// </summary>
        private static void Write(string marker, string[] fields)
        {
            try
            {
                string directory = Path.Combine(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "CadRoadReferenceCenterline"),
                    "logs");
                Directory.CreateDirectory(directory);
                // The timestamp is local time with milliseconds, followed by the fields joined
                // with "; ".
                string line = "[" + marker + "] "
                    + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + " "
                    + string.Join("; ", fields)
                    + Environment.NewLine;
                // Only the append is locked; building the line happens outside the lock.
                lock (SyncRoot)
                {
                    File.AppendAllText(Path.Combine(directory, "office-runtime.log"), line);
                }
            }
            catch
            {
                // Diagnostics must never control document production.
            }
        }

        /// <summary>
        /// Pair("ExceptionMessage", "a;b\r\nc") gives "ExceptionMessage=a,b  c". A null value gives
        /// "ExceptionMessage=", and the name itself is not altered.
        /// </summary>
        private static string Pair(string name, string value)
        {
            return name + "="
                + (value ?? string.Empty)
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Replace(";", ",");
        }
    }
}
