/*
 * Loads a DWG or DXF file into a new document-less Database, and resolves that database's external
 * references for plotting. Open picks the reader from the file extension, disposes the database on
 * any failure, and hands ownership of the result to the caller. ResolveXrefsForPlot requires the
 * database to be the current working database, writes the outcome to the runtime trace and wraps
 * failures.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public static class AutoCadReadOnlyDatabaseOpener
    {
        public static Database Open(string drawingPath)
        {
            if (string.IsNullOrEmpty(drawingPath)) throw new ArgumentException("Drawing path is required.", "drawingPath");
            // The extension is taken from the normalized full path and compared
            // case-insensitively, so ".DWG" is accepted.
            string fullPath = Path.GetFullPath(drawingPath);
            string extension = Path.GetExtension(fullPath);
            // No default drawing is built and no document is attached; the file contents fill the
            // database.
            var database = new Database(false, true);
            try
            {
                if (string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    database.ReadDwgFile(fullPath, FileShare.Read, true, string.Empty);
                    // CloseInput(true) loads the remaining objects and releases the source file,
                    // so the file is not held open while the database is in use.
                    database.CloseInput(true);
                }
                else if (string.Equals(extension, ".dxf", StringComparison.OrdinalIgnoreCase))
                {
                    // DXF import needs a log path, which BatchPlotTemporaryLog.Run supplies to the
                    // callback.
                    BatchPlotTemporaryLog.Run(logPath => database.DxfIn(fullPath, logPath));
                }
                else
                {
                    throw new NotSupportedException("Only DWG and DXF drawing inputs are supported: " + extension);
                }
                return database;
            }
            catch
            {
                // The database is disposed on every failure, including an unsupported extension,
                // so nothing leaks to the caller.
                database.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Resolves the external references of the plot database, which must be
        /// the current WorkingDatabase.
        /// </summary>
        public static void ResolveXrefsForPlot(Database database, string drawingPath)
        {
            if (database == null) throw new ArgumentNullException("database");
            if (HostApplicationServices.WorkingDatabase != database)
            {
                throw new InvalidOperationException(
                    "The plot database must be the current WorkingDatabase before resolving Xrefs.");
            }

            try
            {
                // All external references are resolved, not only new ones, without the thread
                // engine.
                database.ResolveXrefs(false, false);
                BatchPlotRuntimeTrace.Write("[PLOT-XREF-RESOLVE]",
                    "Outcome=Resolved; DrawingPath=" + (drawingPath ?? string.Empty));
            }
            catch (Exception exception)
            {
                // The failure is traced with the exception type and message, and then rethrown
                // wrapped, with the original as the inner exception.
                BatchPlotRuntimeTrace.Write("[PLOT-XREF-RESOLVE]", "Outcome=Failed; DrawingPath=" + (drawingPath ?? string.Empty) +
                    "; Exception=" + exception.GetType().FullName + "; Message=" + exception.Message);
                throw new InvalidOperationException(
                    "Unable to resolve external references for this plot drawing.",
                    exception);
            }
        }
    }
}
