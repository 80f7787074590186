// Stand-in for AutoCAD's Autodesk.AutoCAD.PlottingServices: the plot environment (one device, "DWG To PDF.pc3",
// with ISO full-bleed media; the plot style tables acad.ctb and monochrome.ctb), plot configurations, plot info
// validation and a plot engine that writes a real PDF through PDFsharp: one page per BeginPage, sized from the
// media name, with the lines, polylines, arcs and circles of the plotted window drawn on it. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.PlottingServices
{
    internal static class PlotEnvironment
    {
        public const string PdfDevice = "DWG To PDF.pc3";
        public static readonly string[] Devices = { PdfDevice };
        public static readonly string[] StyleSheets = { "acad.ctb", "monochrome.ctb" };
        private static readonly string[] PdfMedia =
        {
            "ISO_full_bleed_A4_(210.00_x_297.00_MM)", "ISO_full_bleed_A4_(297.00_x_210.00_MM)",
            "ISO_full_bleed_A3_(297.00_x_420.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)",
            "ISO_full_bleed_A2_(594.00_x_420.00_MM)", "ISO_full_bleed_A1_(841.00_x_594.00_MM)",
            "ISO_full_bleed_A0_(1189.00_x_841.00_MM)",
        };

        public static IList<string> MediaOf(string device) =>
            string.Equals(device, PdfDevice, StringComparison.OrdinalIgnoreCase) ? PdfMedia : new string[0];

        /// <summary>Paper width and height in millimetres, read from the media name "..._(W_x_H_MM)".</summary>
        public static bool TryPaperSize(string media, out double width, out double height)
        {
            Match m = Regex.Match(media ?? "", @"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_(MM|Inches)\)");
            width = height = 0;
            if (!m.Success) return false;
            double factor = m.Groups[3].Value == "MM" ? 1 : 25.4;
            width = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * factor;
            height = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * factor;
            return true;
        }
    }

    public enum PlotToFileCapability { NoPlotToFile = 0, PlotToFileAllowed = 1, MustPlotToFile = 2 }
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum PlotMessageIndex { DialogTitle = 0, CancelJobButtonMessage = 1, CancelSheetButtonMessage = 2, SheetSetProgressCaption = 3, SheetProgressCaption = 4 }
    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2, MatchEnabledCustom = 3, MatchEnabledTmpCustom = 4 }

    public sealed partial class PlotConfig
    {
        internal PlotConfig(string deviceName) { DeviceName = deviceName; }
        public string DeviceName { get; }
        public PlotToFileCapability PlotToFileCapability => PlotToFileCapability.MustPlotToFile;
        public string DefaultFileExtension => "pdf";
    }

    public static partial class PlotConfigManager
    {
        /// <summary>No configuration is current until one is set.</summary>
        public static PlotConfig CurrentConfig { get; private set; }

        public static PlotConfig SetCurrentConfig(string deviceName)
        {
            // Only DWG To PDF.pc3 is known to this stub, matched without regard to case; any other
            // name throws InvalidInput, whereas AutoCAD accepts any plotter configuration
            // installed on the machine.
            string device = PlotEnvironment.Devices.FirstOrDefault(d => string.Equals(d, deviceName, StringComparison.OrdinalIgnoreCase));
            if (device == null) throw new AcException(ErrorStatus.InvalidInput, "Unknown plot device: " + deviceName);
            return CurrentConfig = new PlotConfig(device);
        }
    }

    public sealed partial class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public bool IsValidated => ValidatedSettings != null;
    }

    public sealed partial class PlotInfoValidator
    {
        /// <summary>
        /// Validate never reads this policy, so media that the device does not list always fails
        /// validation here; in AutoCAD an enabled matching policy lets the validator pick a
        /// matching media instead.
        /// </summary>
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchDisabled;

        public void Validate(PlotInfo info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));
            if (!(info.Layout.Target is Layout layout)) throw new AcException(ErrorStatus.InvalidPlotInfo, "The plot info names no layout.");
            PlotSettings source = info.OverrideSettings ?? layout;
            if (!PlotEnvironment.MediaOf(source.PlotConfigurationName).Contains(source.CanonicalMediaName))
                throw new AcException(ErrorStatus.InvalidPlotInfo, "Media " + source.CanonicalMediaName + " is not offered by " + source.PlotConfigurationName);
            if (!PlotEnvironment.StyleSheets.Contains(source.CurrentStyleSheet, StringComparer.OrdinalIgnoreCase))
                throw new AcException(ErrorStatus.InvalidPlotInfo, "Unknown plot style table: " + source.CurrentStyleSheet);
            if (source.PlotType == PlotType.Window && source.PlotWindowArea.MaxPoint.X <= source.PlotWindowArea.MinPoint.X)
                throw new AcException(ErrorStatus.InvalidPlotInfo, "The plot window is empty.");
            PlotSettings validated = new PlotSettings(source.ModelType);
            validated.CopyFrom(source);
            info.ValidatedSettings = validated;
        }
    }

    public sealed partial class PlotPageInfo { }

    public partial class PlotProgress : IDisposable
    {
        public bool IsVisible { get; set; }
        public void Dispose() { IsVisible = false; }
    }

    public sealed partial class PlotProgressDialog : PlotProgress
    {
        private readonly Dictionary<PlotMessageIndex, string> _messages = new Dictionary<PlotMessageIndex, string>();
        public PlotProgressDialog(bool preview, int sheets, bool showCancelSheetButton) { }
        public void set_PlotMsgString(PlotMessageIndex index, string message) => _messages[index] = message;
        public void OnBeginPlot() { IsVisible = true; }
        public void OnEndPlot() { IsVisible = false; }
    }

    public static partial class PlotFactory
    {
        internal static int ActiveEngines;
        /// <summary>
        /// A plot in this stub runs to its end inside the calls of the plot engine, so this never
        /// reports BackgroundPlotting, as AutoCAD can when background plotting is on.
        /// </summary>
        public static ProcessPlotState ProcessPlotState => ActiveEngines > 0 ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting;
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }

    /// <summary>Plot, document, page and graphics begin and end in order; a document plotted to file is a PDF.</summary>
    public sealed partial class PlotEngine : IDisposable
    {
        private enum Stage { Idle, Plot, Document, Page, Graphics }
        private Stage _stage = Stage.Idle;
        private PdfDocument _pdf;
        private string _fileName;
        private PlotInfo _pageInfo;

        internal PlotEngine() { }

        public void BeginPlot(PlotProgressDialog progress, object parameters)
        {
            Expect(Stage.Idle, "BeginPlot");
            _stage = Stage.Plot;
            PlotFactory.ActiveEngines++;
        }

        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            Expect(Stage.Plot, "BeginDocument");
            if (info == null || !info.IsValidated) throw new AcException(ErrorStatus.InvalidPlotInfo, "The plot info has not been validated.");
            if (!plotToFile || string.IsNullOrEmpty(fileName))
                throw new AcException(ErrorStatus.InvalidPlotInfo, info.ValidatedSettings.PlotConfigurationName + " plots to a file only.");
            if (copies < 1) throw new AcException(ErrorStatus.InvalidInput, "Copies must be at least 1.");
            _pdf = new PdfDocument();
            _pdf.Info.Title = documentName ?? "";
            _pdf.Info.Creator = "AutoCAD stand-in " + PlotEnvironment.PdfDevice;
            _pdf.Options.CompressContentStreams = false;
            _fileName = fileName;
            _stage = Stage.Document;
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo info, bool lastPage, object parameters)
        {
            Expect(Stage.Document, "BeginPage");
            if (info == null || !info.IsValidated) throw new AcException(ErrorStatus.InvalidPlotInfo, "The plot info has not been validated.");
            _pageInfo = info;
            _stage = Stage.Page;
        }

        public void BeginGenerateGraphics(object parameters)
        {
            Expect(Stage.Page, "BeginGenerateGraphics");
            _stage = Stage.Graphics;
        }

        public void EndGenerateGraphics(object parameters)
        {
            Expect(Stage.Graphics, "EndGenerateGraphics");
            PlotPage.Draw(_pdf, _pageInfo);
            _stage = Stage.Page;
        }

        public void EndPage(object parameters)
        {
            Expect(Stage.Page, "EndPage");
            _stage = Stage.Document;
        }

        public void EndDocument(object parameters)
        {
            Expect(Stage.Document, "EndDocument");
            if (_pdf.PageCount == 0) throw new AcException(ErrorStatus.InvalidPlotInfo, "The document has no pages.");
            string folder = Path.GetDirectoryName(Path.GetFullPath(_fileName));
            if (!Directory.Exists(folder)) throw new AcException(ErrorStatus.FileNotFound, "Folder not found: " + folder);
            _pdf.Save(_fileName);
            _pdf = null;
            _stage = Stage.Plot;
        }

        public void EndPlot(object parameters)
        {
            Expect(Stage.Plot, "EndPlot");
            _stage = Stage.Idle;
            PlotFactory.ActiveEngines--;
        }

        public void Dispose()
        {
            if (_stage != Stage.Idle) PlotFactory.ActiveEngines--;
            _stage = Stage.Idle;
            _pdf = null;
        }

        private void Expect(Stage stage, string call)
        {
            if (_stage != stage) throw new AcException(ErrorStatus.NotApplicable, call + " is out of order (" + _stage + ").");
        }
    }

    /// <summary>Draws the curves of a layout's plotted window onto a new PDF page.</summary>
    internal static class PlotPage
    {
        private const double PointsPerMillimetre = 72 / 25.4;

        public static void Draw(PdfDocument pdf, PlotInfo info)
        {
            PlotSettings settings = info.ValidatedSettings;
            Layout layout = (Layout)info.Layout.Target;
            if (!PlotEnvironment.TryPaperSize(settings.CanonicalMediaName, out double paperWidth, out double paperHeight))
                throw new AcException(ErrorStatus.InvalidPlotInfo, "Unknown paper size: " + settings.CanonicalMediaName);
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromMillimeter(paperWidth);
            page.Height = XUnit.FromMillimeter(paperHeight);

            List<List<Point3d>> paths = new List<List<Point3d>>();
            List<short> colors = new List<short>();
            foreach (Entity entity in layout.Block.Entities) Collect(entity, Matrix3d.Identity, paths, colors);
            if (paths.Count == 0) return;

            double minX, minY, maxX, maxY;
            if (settings.PlotType == PlotType.Window)
            {
                minX = settings.PlotWindowArea.MinPoint.X; minY = settings.PlotWindowArea.MinPoint.Y;
                maxX = settings.PlotWindowArea.MaxPoint.X; maxY = settings.PlotWindowArea.MaxPoint.Y;
            }
            else
            {
                minX = paths.SelectMany(p => p).Min(p => p.X); minY = paths.SelectMany(p => p).Min(p => p.Y);
                maxX = paths.SelectMany(p => p).Max(p => p.X); maxY = paths.SelectMany(p => p).Max(p => p.Y);
            }
            double unitsPerMillimetre = settings.PlotPaperUnits == PlotPaperUnit.Inches ? 1 / 25.4 : 1;
            double scale = settings.UseStandardScale && settings.StdScaleType == StdScaleType.ScaleToFit
                ? Math.Min(paperWidth / (maxX - minX), paperHeight / (maxY - minY))
                : settings.CustomPrintScale.Numerator / settings.CustomPrintScale.Denominator / unitsPerMillimetre;
            double offsetX = settings.PlotCentered ? (paperWidth - (maxX - minX) * scale) / 2 : settings.PlotOrigin.X / unitsPerMillimetre;
            double offsetY = settings.PlotCentered ? (paperHeight - (maxY - minY) * scale) / 2 : settings.PlotOrigin.Y / unitsPerMillimetre;
            bool monochrome = string.Equals(settings.CurrentStyleSheet, "monochrome.ctb", StringComparison.OrdinalIgnoreCase);

            using (XGraphics graphics = XGraphics.FromPdfPage(page))
            {
                XPoint Map(Point3d p) => new XPoint((offsetX + (p.X - minX) * scale) * PointsPerMillimetre,
                    (paperHeight - offsetY - (p.Y - minY) * scale) * PointsPerMillimetre);
                XPoint corner = Map(new Point3d(minX, maxY, 0)), opposite = Map(new Point3d(maxX, minY, 0));
                graphics.IntersectClip(new XRect(corner, opposite));
                for (int i = 0; i < paths.Count; i++)
                {
                    if (paths[i].Count < 2 || paths[i].Max(p => p.X) < minX || paths[i].Min(p => p.X) > maxX
                        || paths[i].Max(p => p.Y) < minY || paths[i].Min(p => p.Y) > maxY) continue;
                    // Every curve is stroked with the same 0.25-point pen, so lineweights and the
                    // pen settings of the plot style table play no part here, unlike an AutoCAD
                    // plot; monochrome.ctb only turns every colour black.
                    XPen pen = new XPen(monochrome ? XColors.Black : Color(colors[i]), 0.25);
                    graphics.DrawLines(pen, paths[i].Select(Map).ToArray());
                }
            }
        }

        private static void Collect(Entity entity, Matrix3d transform, List<List<Point3d>> paths, List<short> colors)
        {
            if (entity.IsErased || !entity.Visible) return;
            if (entity.Database?.LayerTable.Find(entity.Layer) is LayerTableRecord layer && (layer.IsOff || layer.IsFrozen || !layer.IsPlottable)) return;
            if (entity is BlockReference reference)
            {
                if (reference.Definition != null)
                    foreach (Entity child in reference.Definition.Entities) Collect(child, transform * reference.BlockTransform, paths, colors);
                return;
            }
            // Only curves are plotted, so any entity that is not a Curve, such as text or a hatch,
            // is left off the page, whereas AutoCAD plots every visible object.
            if (!(entity is Curve)) return;
            paths.Add(entity.OutlinePoints().Select(p => p.TransformBy(transform)).ToList());
            short color = entity.Color.IsByLayer && entity.Database?.LayerTable.Find(entity.Layer) is LayerTableRecord l ? l.Color.ColorIndex : entity.Color.ColorIndex;
            colors.Add(color);
        }

        /// <summary>
        /// Only colour indexes 1 to 7 get their own colour, with 7 drawn black; every other index
        /// is drawn gray, whereas AutoCAD plots each of its 255 index colours as that colour.
        /// </summary>
        private static XColor Color(short index)
        {
            switch (index)
            {
                case 1: return XColors.Red;
                case 2: return XColors.Gold;
                case 3: return XColors.Green;
                case 4: return XColors.Cyan;
                case 5: return XColors.Blue;
                case 6: return XColors.Magenta;
                case 7: return XColors.Black;
                default: return XColors.Gray;
            }
        }
    }
}
