/*
 * Opens the frame's drawing read-only, makes it the working database while it runs, and finds the
 * named layout. It copies that layout's plot settings into a temporary template and passes the
 * template to AutoCadPlotEnvironmentAdapter, which resolves the stored output settings against it.
 * The previous working database is restored in a finally block, so it comes back whether
 * resolution succeeds or throws.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadRoadReferenceCenterline.BatchPlot
{
    public sealed class AutoCadPlotConfigurationProbe
    {
        private readonly BatchPlotOutputSettings _settings;

        public AutoCadPlotConfigurationProbe(BatchPlotOutputSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // The constructor copies the settings, so later edits to the caller's object do not
            // change what Resolve uses.
            _settings = new BatchPlotOutputSettings
            {
                DeviceName = settings.DeviceName,
                CanonicalMediaName = settings.CanonicalMediaName,
                ColorDependentStyleSheetName = settings.ColorDependentStyleSheetName,
                OutputKind = settings.OutputKind,
                OutputExtension = settings.OutputExtension,
                DestinationKind = settings.DestinationKind,
                WindowsPrinterQueue = settings.WindowsPrinterQueue
            };
        }

        public PlotConfigurationResolution Resolve(BatchPlotFrame frame)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            // This is captured before the drawing is opened because the finally block below must
            // put it back.
            var previousWorkingDatabase = HostApplicationServices.WorkingDatabase;
            using (var database = AutoCadReadOnlyDatabaseOpener.Open(frame.DrawingPath))
            {
                try
                {
                    // The adapter's queries run while this drawing is the working database; from
                    // here on every exit path goes through the finally block.
                    HostApplicationServices.WorkingDatabase = database;
                    using (var transaction = database.TransactionManager.StartTransaction())
                    {
                        ObjectId layoutId = FindLayout(database, transaction, frame.SpaceName);
                        // A frame whose layout has been removed from the drawing is an error here,
                        // not a skipped row.
                        if (layoutId.IsNull) throw new InvalidOperationException("计划布局已不存在：" + frame.SpaceName);
                        var layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
                        using (var template = new PlotSettings(layout.ModelType))
                        {
                            // The adapter gets a standalone copy of the layout's plot settings
                            // rather than the read-only layout, and the copy is disposed after
                            // resolution.
                            template.CopyFrom(layout);
                            return new AutoCadPlotEnvironmentAdapter(database, template).Resolve(_settings);
                        }
                    }
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = previousWorkingDatabase;
                }
            }
        }

        private static ObjectId FindLayout(Database database, Transaction transaction, string name)
        {
            var dictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dictionary)
            {
                // Layout names match case-insensitively, and the first matching entry wins.
                if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)) return entry.Value;
            }
            // ObjectId.Null means "not found", and Resolve turns it into an
            // InvalidOperationException.
            return ObjectId.Null;
        }
    }
}
