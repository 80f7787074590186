/*
 * Decides whether a path names a printable source and which kind it is, judged by its extension
 * and by the file existing. It also defines which exceptions the batch-plot code treats as
 * recoverable file-system errors that become diagnostics rather than propagating.
 */
namespace CadRoadReferenceCenterline.BatchPlot
{
    using System;
    using System.IO;

    public static class BatchPrintDocumentEligibility
    {
        /// <summary>
        /// Checks run in this order: blank, not convertible to an absolute path, unsupported
        /// extension, missing file; the first failure sets diagnostic and returns false. On failure
        /// the outputs keep their defaults (empty path, CadDrawing), so callers must check the
        /// return value.
        /// </summary>
        public static bool TryResolve(
            string path,
            out string fullPath,
            out BatchPrintSourceKind kind,
            out string diagnostic)
        {
            fullPath = string.Empty;
            kind = BatchPrintSourceKind.CadDrawing;
            diagnostic = string.Empty;
            if (string.IsNullOrEmpty(path) || path.Trim().Length == 0)
            {
                diagnostic = "输入文件路径为空。";
                return false;
            }
            try
            {
                // For example " plans\A.DWG " is trimmed and resolved against the current
                // directory.
                fullPath = Path.GetFullPath(path.Trim());
            }
            catch (Exception exception)
            {
                if (!IsRecoverableFileException(exception))
                {
                    throw;
                }
                diagnostic = "输入文件路径无效：" + exception.Message;
                return false;
            }
            string extension = Path.GetExtension(fullPath);
            // Extension matching ignores case, so ".DXF" counts as a CAD drawing.
            if (EqualsExtension(extension, ".dwg") || EqualsExtension(extension, ".dxf"))
                kind = BatchPrintSourceKind.CadDrawing;
            else if (EqualsExtension(extension, ".doc") || EqualsExtension(extension, ".docx"))
                kind = BatchPrintSourceKind.WordDocument;
            else if (EqualsExtension(extension, ".xls") || EqualsExtension(extension, ".xlsx"))
                kind = BatchPrintSourceKind.ExcelWorkbook;
            else
            {
                diagnostic = "仅支持 DWG、DXF、DOC、DOCX、XLS、XLSX 文件。";
                return false;
            }
            // Existence is checked last, so a missing file with an unsupported extension reports
            // the extension, not the absence.
            if (!File.Exists(fullPath))
            {
                diagnostic = "输入文件不存在：" + fullPath;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Callers rethrow any exception not of these types.
        /// </summary>
        internal static bool IsRecoverableFileException(Exception exception)
        {
            return exception is IOException ||
                exception is UnauthorizedAccessException ||
                exception is ArgumentException ||
                exception is NotSupportedException ||
                exception is PathTooLongException ||
                exception is System.Security.SecurityException;
        }

        private static bool EqualsExtension(string actual, string expected)
        {
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
