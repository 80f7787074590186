// Stand-in for the .dwg/.dxf file: the stand-in's own plain text drawing format, UTF-8, one record a line:
// a kind, then tab-separated key=value fields (\t, \n and \\ escaped). Not AutoCAD's format.
//   AUTOCAD-STANDIN-DRAWING 1
//   LAYER  name=0  on=1  frozen=0  locked=0  color=7
//   STYLE  name=Standard  font=txt
//   CURRENT  layer=0
//   DRAWING  insunits=Undefined  fingerprint={…}
//   BLOCK  name=*Model_Space      (entities follow until END)
//   LINE  handle=20  layer=0  start=0,0,0  end=10,0,0
//   END
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal sealed partial class DrawingRecord
    {
        private readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();
        public DrawingRecord(string kind) { Kind = kind; }
        public string Kind { get; }
        public Database Database { get; set; }
        public string PendingStyle { get; set; }
        public bool Has(string key) => _fields.Any(f => f.Key == key);
        public string Get(string key) => _fields.Where(f => f.Key == key).Select(f => f.Value).FirstOrDefault();
        public void Set(string key, string value)
        {
            _fields.RemoveAll(f => f.Key == key);
            _fields.Add(new KeyValuePair<string, string>(key, value ?? ""));
        }
        public double GetDouble(string key) => Has(key) ? Parse(Get(key)) : 0;
        public void SetDouble(string key, double value) => Set(key, Format(value));
        public Point3d GetPoint(string key)
        {
            double[] v = (Get(key) ?? "0,0,0").Split(',').Select(Parse).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
        public void SetPoint(string key, Point3d p) => Set(key, Format(p.X) + "," + Format(p.Y) + "," + Format(p.Z));
        public static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        public static double Parse(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        public override string ToString() =>
            Kind + string.Concat(_fields.Select(f => "\t" + f.Key + "=" + f.Value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "")));

        public static DrawingRecord ParseLine(string line)
        {
            string[] parts = line.Split('\t');
            DrawingRecord record = new DrawingRecord(parts[0].Trim());
            foreach (string part in parts.Skip(1))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                StringBuilder value = new StringBuilder();
                string raw = part.Substring(eq + 1);
                for (int i = 0; i < raw.Length; i++)
                {
                    if (raw[i] == '\\' && i + 1 < raw.Length)
                    {
                        char next = raw[++i];
                        value.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next);
                    }
                    else value.Append(raw[i]);
                }
                record.Set(part.Substring(0, eq).Trim(), value.ToString());
            }
            return record;
        }
    }

    /// <summary>Names the record kind of an entity class in the drawing file.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed partial class DrawingKindAttribute : Attribute
    {
        public DrawingKindAttribute(string kind) { Kind = kind; }
        public string Kind { get; }
        public string DxfName { get; set; }
    }

    internal static partial class DrawingFile
    {
        public const string Header = "AUTOCAD-STANDIN-DRAWING 1";

        /// <summary>Record kind of each entity class, from its [DrawingKind] attribute.</summary>
        public static readonly Dictionary<string, Type> Kinds = typeof(DrawingFile).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(DrawingKindAttribute), false).Length > 0)
            .ToDictionary(t => ((DrawingKindAttribute)t.GetCustomAttributes(typeof(DrawingKindAttribute), false)[0]).Kind, t => t, StringComparer.OrdinalIgnoreCase);

        public static string KindOf(Entity entity) =>
            ((DrawingKindAttribute)entity.GetType().GetCustomAttributes(typeof(DrawingKindAttribute), false)[0]).Kind;

        /// <summary>The DXF name that selection filters use (the record kind unless the attribute names another).</summary>
        public static string DxfNameOf(Entity entity)
        {
            DrawingKindAttribute a = (DrawingKindAttribute)entity.GetType().GetCustomAttributes(typeof(DrawingKindAttribute), false)[0];
            return a.DxfName ?? a.Kind;
        }

        public static DrawingRecord ToRecord(Entity entity)
        {
            DrawingRecord record = new DrawingRecord(KindOf(entity));
            if (entity.HandleValue != 0) record.Set("handle", entity.Handle.ToString());
            record.Set("layer", entity.Layer);
            if (!entity.Color.IsByLayer) record.Set("color", entity.Color.ColorIndex.ToString(CultureInfo.InvariantCulture));
            if (entity.Linetype != "ByLayer") record.Set("linetype", entity.Linetype);
            entity.WriteFields(record);
            return record;
        }

        public static Entity FromRecord(DrawingRecord record, Database database)
        {
            Entity entity = (Entity)Activator.CreateInstance(Kinds[record.Kind], true);
            if (record.Has("handle")) entity.HandleValue = long.Parse(record.Get("handle"), NumberStyles.HexNumber);
            string layer = record.Get("layer") ?? "0";
            if (database != null && !database.LayerTable.Has(layer)) database.LayerTable.Add(new LayerTableRecord { Name = layer });
            entity.StoredLayer = layer;
            if (record.Has("color")) entity.ColorIndex = short.Parse(record.Get("color"), CultureInfo.InvariantCulture);
            if (record.Has("linetype")) entity.Linetype = record.Get("linetype");
            record.Database = database;
            entity.ReadFields(record);
            if (record.PendingStyle != null && database != null)
            {
                ObjectId style = database.TextStyleTable.Has(record.PendingStyle) ? database.TextStyleTable[record.PendingStyle] : database.Textstyle;
                if (entity is DBText text) text.TextStyleId = style;
                if (entity is MText mtext) mtext.TextStyleId = style;
            }
            return entity;
        }

        public static Entity CloneEntity(Entity entity)
        {
            DrawingRecord record = ToRecord(entity);
            record.Set("handle", "0");
            Entity copy = FromRecord(record, null);
            copy.HandleValue = 0;
            if (entity is DBText t) ((DBText)copy).TextStyleId = t.TextStyleId;
            if (entity is MText m) ((MText)copy).TextStyleId = m.TextStyleId;
            return copy;
        }

        public static void Write(Database database, string path)
        {
            StringBuilder text = new StringBuilder(Header + "\n");
            foreach (LayerTableRecord layer in database.LayerTable.Records.Where(r => !r.IsErased).Cast<LayerTableRecord>())
            {
                DrawingRecord r = new DrawingRecord("LAYER");
                r.Set("name", layer.Name); r.Set("on", layer.IsOff ? "0" : "1"); r.Set("frozen", layer.IsFrozen ? "1" : "0");
                r.Set("locked", layer.IsLocked ? "1" : "0"); r.Set("color", layer.Color.ColorIndex.ToString(CultureInfo.InvariantCulture));
                text.Append(r).Append('\n');
            }
            foreach (TextStyleTableRecord style in database.TextStyleTable.Records.Where(r => !r.IsErased).Cast<TextStyleTableRecord>())
            {
                DrawingRecord r = new DrawingRecord("STYLE");
                r.Set("name", style.Name); r.Set("font", style.FileName);
                if (!string.IsNullOrEmpty(style.BigFontFileName)) r.Set("bigfont", style.BigFontFileName);
                if (style.TextSize != 0) r.SetDouble("size", style.TextSize);
                if (style.XScale != 1) r.SetDouble("xscale", style.XScale);
                text.Append(r).Append('\n');
            }
            DrawingRecord current = new DrawingRecord("CURRENT");
            current.Set("layer", ((LayerTableRecord)database.Clayer.Target).Name);
            text.Append(current).Append('\n');
            DrawingRecord units = new DrawingRecord("DRAWING");
            units.Set("insunits", database.Insunits.ToString()); units.Set("fingerprint", database.FingerprintGuid);
            text.Append(units).Append('\n');
            foreach (BlockTableRecord block in database.BlockTable.Records.Where(r => !r.IsErased).Cast<BlockTableRecord>())
            {
                DrawingRecord r = new DrawingRecord("BLOCK");
                r.Set("name", block.Name);
                if (block.Origin != Point3d.Origin) r.SetPoint("origin", block.Origin);
                if (block.IsFromExternalReference) r.Set("xref", block.PathName);
                text.Append(r).Append('\n');
                foreach (Entity entity in block.Entities.Where(e => !e.IsErased && !block.IsFromExternalReference))
                {
                    text.Append(ToRecord(entity)).Append('\n');
                    if (entity is BlockReference insert)
                        foreach (AttributeReference attribute in insert.AttributeCollection.Items.Where(a => !a.IsErased)) text.Append(ToRecord(attribute)).Append('\n');
                }
                text.Append("END\n");
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            // The text format is written whatever the extension of the path, so a name ending in
            // .dwg gets this plain text and not the binary drawing file AutoCAD would write.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
        }

        public static void Read(Database database, string path)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0 || lines[0].Trim() != Header) throw new AcException(ErrorStatus.FilerError, "Not a stand-in drawing: " + path);
            BlockTableRecord block = null;
            string currentLayer = null;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Trim().Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                DrawingRecord r = DrawingRecord.ParseLine(line);
                try
                {
                    switch (r.Kind.ToUpperInvariant())
                    {
                        case "LAYER":
                            LayerTableRecord layer = (LayerTableRecord)database.LayerTable.Find(r.Get("name")) ?? AddRecord(database.LayerTable, new LayerTableRecord { Name = r.Get("name") });
                            layer.IsOff = r.Get("on") == "0"; layer.IsFrozen = r.Get("frozen") == "1"; layer.IsLocked = r.Get("locked") == "1";
                            if (r.Has("color")) layer.Color = Color.FromColorIndex(ColorMethod.ByAci, short.Parse(r.Get("color"), CultureInfo.InvariantCulture));
                            break;
                        case "STYLE":
                            TextStyleTableRecord style = (TextStyleTableRecord)database.TextStyleTable.Find(r.Get("name")) ?? AddRecord(database.TextStyleTable, new TextStyleTableRecord { Name = r.Get("name") });
                            style.FileName = r.Get("font") ?? "txt"; style.BigFontFileName = r.Get("bigfont") ?? ""; style.TextSize = r.GetDouble("size");
                            style.XScale = r.Has("xscale") ? r.GetDouble("xscale") : 1;
                            break;
                        case "CURRENT":
                            currentLayer = r.Get("layer");
                            break;
                        case "DRAWING":
                            if (r.Has("insunits")) database.Insunits = (UnitsValue)Enum.Parse(typeof(UnitsValue), r.Get("insunits"));
                            if (r.Has("fingerprint")) database.FingerprintGuid = r.Get("fingerprint");
                            break;
                        case "BLOCK":
                            block = (BlockTableRecord)database.BlockTable.Find(r.Get("name")) ?? AddRecord(database.BlockTable, new BlockTableRecord { Name = r.Get("name") });
                            if (r.Has("origin")) block.Origin = r.GetPoint("origin");
                            if (r.Has("xref")) { block.IsFromExternalReference = true; block.PathName = r.Get("xref"); }
                            break;
                        case "END":
                            block = null;
                            break;
                        default:
                            if (!Kinds.ContainsKey(r.Kind)) throw new FormatException("unknown record kind " + r.Kind);
                            if (block == null) block = (BlockTableRecord)database.BlockTable.Find(BlockTableRecord.ModelSpace);
                            Entity entity = FromRecord(r, database);
                            if (entity is AttributeReference attribute && block.Entities.LastOrDefault() is BlockReference owner)
                            {
                                owner.AttributeCollection.Attach(attribute);
                                database.Register(attribute);
                                break;
                            }
                            block.Entities.Add(entity);
                            entity.Owner = block;
                            database.Register(entity);
                            break;
                    }
                }
                catch (System.Exception ex) when (!(ex is AcException))
                {
                    throw new AcException(ErrorStatus.FilerError, path + " line " + (i + 1) + ": " + ex.Message);
                }
            }
            database.BuildDefaults();
            if (currentLayer != null && database.LayerTable.Has(currentLayer)) database.Clayer = database.LayerTable[currentLayer];
        }

        private static T AddRecord<T>(SymbolTable table, T record) where T : SymbolTableRecord
        {
            table.Add(record);
            return record;
        }
    }
}
