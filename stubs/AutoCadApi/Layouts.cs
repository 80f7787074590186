// Stand-in for AutoCAD's layouts and plot settings (Autodesk.AutoCAD.DatabaseServices): the layout dictionary of a
// database (Model for *Model_Space, Layout1 for *Paper_Space, LayoutN for *Paper_SpaceN-2), plot settings and their
// validator over the stand-in's plot environment (PlotEnvironment in Plotting.cs). Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY)
        {
            MinPoint = new Point2d(minX, minY);
            MaxPoint = new Point2d(maxX, maxY);
        }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    /// <summary>Paper units per drawing units.</summary>
    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    public partial class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            ModelType = modelType;
            PlotConfigurationName = PlotEnvironment.PdfDevice;
            CanonicalMediaName = PlotEnvironment.MediaOf(PlotEnvironment.PdfDevice).First();
            CurrentStyleSheet = "acad.ctb";
            PlotType = modelType ? PlotType.Extents : PlotType.Layout;
            PlotPaperUnits = PlotPaperUnit.Millimeters;
            UseStandardScale = true;
            StdScaleType = StdScaleType.ScaleToFit;
            CustomPrintScale = new CustomScale(1, 1);
            PlotCentered = true;
        }

        public bool ModelType { get; private set; }
        public string PlotConfigurationName { get; internal set; }
        public string CanonicalMediaName { get; internal set; }
        public string CurrentStyleSheet { get; internal set; }
        public Extents2d PlotWindowArea { get; internal set; }
        public PlotType PlotType { get; internal set; }
        public PlotPaperUnit PlotPaperUnits { get; internal set; }
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; }
        public CustomScale CustomPrintScale { get; internal set; }
        public bool PlotCentered { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }

        public void CopyFrom(DBObject other)
        {
            if (!(other is PlotSettings source)) throw new AcException(ErrorStatus.WrongObjectType, "Plot settings can only be copied from plot settings.");
            ModelType = source.ModelType;
            PlotConfigurationName = source.PlotConfigurationName;
            CanonicalMediaName = source.CanonicalMediaName;
            CurrentStyleSheet = source.CurrentStyleSheet;
            PlotWindowArea = source.PlotWindowArea;
            PlotType = source.PlotType;
            PlotPaperUnits = source.PlotPaperUnits;
            UseStandardScale = source.UseStandardScale;
            StdScaleType = source.StdScaleType;
            CustomPrintScale = source.CustomPrintScale;
            PlotCentered = source.PlotCentered;
            PlotOrigin = source.PlotOrigin;
        }
    }

    public sealed partial class Layout : PlotSettings
    {
        internal Layout(string name, BlockTableRecord block, int tabOrder) : base(block.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase))
        {
            LayoutName = name;
            Block = block;
            TabOrder = tabOrder;
        }
        internal BlockTableRecord Block { get; }
        public string LayoutName { get; }
        public int TabOrder { get; }
        public ObjectId BlockTableRecordId => Block.ObjectId;
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public sealed partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly List<KeyValuePair<string, DBObject>> Items = new List<KeyValuePair<string, DBObject>>();
        public int Count => Items.Count;
        public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
            Items.Select(i => new DBDictionaryEntry(i.Key, i.Value.ObjectId)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class Database
    {
        private DBDictionary _layouts;

        /// <summary>The layouts of the drawing: one per model or paper space block, made when first asked for.</summary>
        public ObjectId LayoutDictionaryId
        {
            get
            {
                BlockTableRecord[] spaces = BlockTable.Records.Where(r => !r.IsErased).Cast<BlockTableRecord>().Where(b => b.IsLayout).ToArray();
                if (_layouts == null) _layouts = Adopt(new DBDictionary());
                foreach (BlockTableRecord space in spaces)
                {
                    if (_layouts.Items.Any(i => ((Layout)i.Value).Block == space)) continue;
                    // The name is derived from the block name: *Model_Space gives Model,
                    // *Paper_Space gives Layout1, and *Paper_Space0 gives Layout2. AutoCAD instead
                    // keeps each layout's own stored name, which a user can change.
                    string name = LayoutNameOf(space.Name);
                    _layouts.Items.Add(new KeyValuePair<string, DBObject>(name, Adopt(new Layout(name, space, _layouts.Count))));
                }
                return _layouts.ObjectId;
            }
        }

        /// <summary>True: colour-dependent plot styles (CTB), the stand-in's only plot style mode.</summary>
        public bool PlotStyleMode => true;

        private static string LayoutNameOf(string blockName)
        {
            if (blockName.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)) return "Model";
            string suffix = blockName.Substring(BlockTableRecord.PaperSpace.Length);
            return suffix.Length == 0 ? "Layout1" : "Layout" + (int.Parse(suffix, CultureInfo.InvariantCulture) + 2).ToString(CultureInfo.InvariantCulture);
        }

        // Layout objects belong to the database itself, not to the transaction that first asked for them.
        private T Adopt<T>(T obj) where T : DBObject
        {
            obj.OwnerDatabase = this;
            obj.HandleValue = ReserveHandle(_nextHandle);
            _objects[obj.HandleValue] = obj;
            return obj;
        }
    }

    public sealed partial class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        public string CurrentLayout => (string)ApplicationServices.Core.Application.GetSystemVariable("CTAB");
    }

    /// <summary>Checks and applies plot settings against the stand-in's plot environment.</summary>
    public sealed partial class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public StringCollection GetPlotDeviceList() => Collection(PlotEnvironment.Devices);
        public StringCollection GetPlotStyleSheetList() => Collection(PlotEnvironment.StyleSheets);
        public StringCollection GetCanonicalMediaNameList(PlotSettings settings) => Collection(PlotEnvironment.MediaOf(Check(settings).PlotConfigurationName));
        public string GetLocaleMediaName(PlotSettings settings, string canonicalName)
        {
            if (!PlotEnvironment.MediaOf(Check(settings).PlotConfigurationName).Contains(canonicalName))
                throw new AcException(ErrorStatus.InvalidInput, "Unknown media: " + canonicalName);
            // The locale name is made only by turning underscores into spaces, so "A4_(210_x_297)"
            // gives "A4 (210 x 297)". AutoCAD takes the display name from the device's own media
            // description.
            return canonicalName.Replace('_', ' ');
        }

        /// <summary>The lists are read from the plot environment each time; this checks the settings' device is still there.</summary>
        public void RefreshLists(PlotSettings settings)
        {
            if (!PlotEnvironment.Devices.Contains(Check(settings).PlotConfigurationName, StringComparer.OrdinalIgnoreCase))
                throw new AcException(ErrorStatus.InvalidInput, "Unknown plot device: " + settings.PlotConfigurationName);
        }

        public void SetPlotConfigurationName(PlotSettings settings, string deviceName, string mediaName)
        {
            Check(settings);
            string device = PlotEnvironment.Devices.FirstOrDefault(d => string.Equals(d, deviceName, StringComparison.OrdinalIgnoreCase));
            if (device == null) throw new AcException(ErrorStatus.InvalidInput, "Unknown plot device: " + deviceName);
            IList<string> media = PlotEnvironment.MediaOf(device);
            string chosen = mediaName ?? (media.Contains(settings.CanonicalMediaName) ? settings.CanonicalMediaName : media.FirstOrDefault());
            if (chosen != null && !media.Contains(chosen)) throw new AcException(ErrorStatus.InvalidInput, "Media " + mediaName + " is not offered by " + device);
            settings.PlotConfigurationName = device;
            settings.CanonicalMediaName = chosen ?? string.Empty;
        }

        public void SetCurrentStyleSheet(PlotSettings settings, string styleSheet)
        {
            if (!PlotEnvironment.StyleSheets.Contains(styleSheet, StringComparer.OrdinalIgnoreCase))
                throw new AcException(ErrorStatus.InvalidInput, "Unknown plot style table: " + styleSheet);
            Check(settings).CurrentStyleSheet = styleSheet;
        }

        public void SetPlotWindowArea(PlotSettings settings, Extents2d window)
        {
            if (window.MaxPoint.X <= window.MinPoint.X || window.MaxPoint.Y <= window.MinPoint.Y)
                throw new AcException(ErrorStatus.InvalidInput, "The plot window is empty.");
            Check(settings).PlotWindowArea = window;
        }

        public void SetPlotType(PlotSettings settings, PlotType type)
        {
            Check(settings);
            if (type == PlotType.Window && settings.PlotWindowArea.MaxPoint.X <= settings.PlotWindowArea.MinPoint.X)
                throw new AcException(ErrorStatus.InvalidInput, "Set the plot window before plotting a window.");
            settings.PlotType = type;
        }

        public void SetPlotPaperUnits(PlotSettings settings, PlotPaperUnit units) => Check(settings).PlotPaperUnits = units;
        public void SetUseStandardScale(PlotSettings settings, bool useStandard) => Check(settings).UseStandardScale = useStandard;
        public void SetStdScaleType(PlotSettings settings, StdScaleType scaleType) => Check(settings).StdScaleType = scaleType;
        public void SetCustomPrintScale(PlotSettings settings, CustomScale scale)
        {
            if (!(scale.Numerator > 0) || !(scale.Denominator > 0)) throw new AcException(ErrorStatus.InvalidInput, "The plot scale must be positive.");
            Check(settings).CustomPrintScale = scale;
        }
        public void SetPlotCentered(PlotSettings settings, bool centered) => Check(settings).PlotCentered = centered;
        public void SetPlotOrigin(PlotSettings settings, Point2d origin) => Check(settings).PlotOrigin = origin;

        private static PlotSettings Check(PlotSettings settings) => settings ?? throw new ArgumentNullException(nameof(settings));

        private static StringCollection Collection(IEnumerable<string> values)
        {
            StringCollection collection = new StringCollection();
            foreach (string value in values) collection.Add(value);
            return collection;
        }
    }
}
